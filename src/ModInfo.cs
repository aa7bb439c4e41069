// How the loader finds the mod: the class it creates, its name and version.
[assembly: MelonLoader.MelonInfo(typeof(Puzzlevision.Main), "Puzzlevision", "1.0.0")]
