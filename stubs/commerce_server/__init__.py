"""Stand-in for the game's local test-shop server package, which is not in this repository."""
