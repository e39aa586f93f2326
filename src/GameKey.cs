namespace renbezo
{
	internal enum GameKey
	{
		Up,
		Right,
		Down,
		Left,
		Jump,
		Bite,
		Scream,
		Interact,
		Run,
		Pause,
		Map,
		MenuConfirm,
		MenuCancel,
		Touch,
		Debug
	}

	/// <summary>
	/// The game screen acts on Press only, to open its debug and pause menus.
	/// </summary>
	internal enum GameKeyState
	{
		Off,
		Press,
		Hold,
		Release
	}

	// One binding of a device input to a game key
	internal class KeyConfigEntry<T>
	{
		public T Input;
		public GameKey Output;
	}
}
