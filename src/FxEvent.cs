/*
 * Mutable data holder with public fields only, and no methods or validation.
 */
using UnityEngine;

namespace Puzzlevision;

public class FxEvent
{
    public FxKind Kind;

    public Vector3 A;

    public Vector3 B;

    public float F;
    public float F2;

    public byte N;

    public bool On;

    public bool Unreliable;
}
