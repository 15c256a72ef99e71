// Stand-in for the Unity engine: its tests may look at the stand-in's scene directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OBDALIA.Tests")]
