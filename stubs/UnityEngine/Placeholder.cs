// Stand-in for the Unity engine.
