/*
 * Turns keyboard, gamepad, joystick, touch and mouse readings into a per-key state for each
 * GameKey, advanced once per Update call. Each Update clears a scratch set of pressed flags and
 * lets every enabled device set flags through its binding list. It then adds caller-supplied keys,
 * cancels opposite directions and steps each key through Off, Press, Hold and Release.
 * LoadInputConfiguration has to run first to fill the binding lists and decide whether the gamepad
 * or joystick is polled. SetViewRect must receive a rectangle with positive size before touch or
 * mouse input registers, and game code reads the results through State or IsButtonDown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace renbezo
{
	internal static class TQInput
	{
		/// <summary>
		/// Exposes a state array through a GameKey indexer; reads and writes go straight to the
		/// array passed in, which for State is _State.
		/// </summary>
		public class TQInputStateManager
		{
			private readonly GameKeyState[] _StateRef;

			public TQInputStateManager(GameKeyState[] stateArray)
			{
				_StateRef = stateArray;
			}

			/// <summary>
			/// The key is cast to int and used as the array index, so GameKey values must run
			/// without gaps from 0 to KEY_COUNT - 1.
			/// </summary>
			public GameKeyState this[GameKey key]
			{
				get { return _StateRef[(int) key]; }
				set { _StateRef[(int) key] = value; }
			}
		}

		/// <summary>
		/// A joystick axis reading at or beyond plus or minus this value counts as a direction
		/// press; smaller deflections are ignored.
		/// </summary>
		private const int ANALOG_THRESHOLD = 8192;

		/// <summary>
		/// _State is sized from this count and static initializers run in text order, so this field
		/// has to stay above it.
		/// </summary>
		public static int KEY_COUNT = Enum.GetValues(typeof(GameKey)).Length;

		private static readonly GameKeyState[] _State = new GameKeyState[KEY_COUNT];

		public static readonly TQInputStateManager State = new TQInputStateManager(_State);

		public static GameKey[] AllKeys = (GameKey[]) Enum.GetValues(typeof(GameKey));

		public static GameKey[] DirectionKeys = new[]
		{
			GameKey.Up,
			GameKey.Right,
			GameKey.Down,
			GameKey.Left
		};

		public static GameKey[] InGameKeys = new[]
		{
			GameKey.Jump,
			GameKey.Bite,
			GameKey.Scream,
			GameKey.Interact,
			GameKey.Run,
			GameKey.Pause
		};

		public static GameKey[] InMenuKeys = new[]
		{
			GameKey.MenuConfirm,
			GameKey.MenuCancel
		};

		/// <summary>
		/// Each entry maps one raw input to one GameKey. One input may appear in several entries
		/// (Enter yields both Pause and MenuConfirm), and several inputs may feed one key; during
		/// polling every matching entry sets its key.
		/// </summary>
		public static readonly List<KeyConfigEntry<Keys>> KeyboardInputs = new List<KeyConfigEntry<Keys>>();
		public static readonly List<KeyConfigEntry<Buttons>> GamepadInputs = new List<KeyConfigEntry<Buttons>>();
		public static readonly List<KeyConfigEntry<int>> JoystickInputs = new List<KeyConfigEntry<int>>();

		/// <summary>
		/// Scratch flags for the current Update only: Reset clears them at its start, the device
		/// pollers set them to true, and the state machine reads them. The array is static, so the
		/// single instance is only an indexer over it.
		/// </summary>
		private class PressedManager
		{
			private static readonly bool[] _IsPressed = new bool[KEY_COUNT];

			public static void Reset()
			{
				for (var i = 0; i < KEY_COUNT; i++)
					_IsPressed[i] = false;
			}

			public bool this[GameKey key]
			{
				get { return _IsPressed[(int) key]; }
				set { _IsPressed[(int) key] = value; }
			}
		}

		private static readonly PressedManager _Pressed = new PressedManager();

		private static TouchSupportKind _TouchSupportKind;
		/// <summary>
		/// Last touch or mouse position in the 320 by 180 space computed in UpdateTouch; it keeps
		/// its old value on Updates with no touch.
		/// </summary>
		public static Point LastTouchPoint;

		/// <summary>
		/// Set only by LoadInputConfiguration, and Update skips a device whose flag is false, so a
		/// controller connected later is not polled until the configuration is loaded again.
		/// </summary>
		private static bool _GamepadEnabled, _JoystickEnabled;

		/// <summary>
		/// Area of the window used to convert touch and mouse positions; while its width or height
		/// is not positive, UpdateTouch does nothing.
		/// </summary>
		private static Rectangle _ViewRect;

		/// <summary>
		/// Queries the touch panel on the first read only and caches the answer in
		/// _TouchSupportKind.
		/// </summary>
		public static bool HasTouchSupport
		{
			get
			{
				if (_TouchSupportKind == TouchSupportKind.Unknown)
					_TouchSupportKind = TouchPanel.GetCapabilities().IsConnected ? TouchSupportKind.Yes : TouchSupportKind.No;
				return _TouchSupportKind == TouchSupportKind.Yes;
			}
		}

		public static string ControlsFileName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenbeZoDemo", "controls.cfg");

		public static void SetViewRect(Rectangle viewRect)
		{
			_ViewRect = viewRect;
		}

		public static void LoadInputConfiguration()
		{
			// All three binding lists are reset to their defaults before the devices are checked.
			SetDefaultInputs(true, true, true);

			_GamepadEnabled = GamePad.GetState(PlayerIndex.One).IsConnected;
			//only enable joystick if gamepad disabled, as this library also sees gamepads as joysticks
			_JoystickEnabled = !_GamepadEnabled && Joystick.GetState(0).IsConnected;
		}

		public static void SaveInputConfiguration()
		{
		
		}

		/// <summary>
		/// Each true flag clears its list and refills it with the default bindings; a false flag
		/// leaves that list as it is.
		/// </summary>
		public static void SetDefaultInputs(bool keyboard, bool gamepad, bool joystick)
		{
			if (keyboard)
			{
				KeyboardInputs.Clear();

				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Up, Output = GameKey.Up});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Left, Output = GameKey.Left});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Down, Output = GameKey.Down});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Right, Output = GameKey.Right});

				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Z, Output = GameKey.Jump});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.X, Output = GameKey.Scream});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.C, Output = GameKey.Bite});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.V, Output = GameKey.Interact});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.LeftShift, Output = GameKey.Run});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.LeftControl, Output = GameKey.Map});

				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.W, Output = GameKey.Up});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.A, Output = GameKey.Left});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.S, Output = GameKey.Down});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.D, Output = GameKey.Right});

				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.K, Output = GameKey.Jump});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.J, Output = GameKey.Scream});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.H, Output = GameKey.Bite});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.G, Output = GameKey.Interact});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.L, Output = GameKey.Run});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.M, Output = GameKey.Map});

				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Escape, Output = GameKey.Pause});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Enter, Output = GameKey.Pause});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Pause, Output = GameKey.Pause});

				//Menu-specific keys
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Enter, Output = GameKey.MenuConfirm});
				KeyboardInputs.Add(new KeyConfigEntry<Keys> {Input = Keys.Escape, Output = GameKey.MenuCancel});
			}

			if (gamepad)
			{
				GamepadInputs.Clear();

				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.DPadUp, Output = GameKey.Up});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.DPadLeft, Output = GameKey.Left});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.DPadDown, Output = GameKey.Down});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.DPadRight, Output = GameKey.Right});

				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.LeftThumbstickUp, Output = GameKey.Up});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.LeftThumbstickLeft, Output = GameKey.Left});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.LeftThumbstickDown, Output = GameKey.Down});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.LeftThumbstickRight, Output = GameKey.Right});

				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.A, Output = GameKey.Jump});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.B, Output = GameKey.Scream});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.X, Output = GameKey.Bite});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.Y, Output = GameKey.Interact });
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.RightShoulder, Output = GameKey.Run});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.LeftShoulder, Output = GameKey.Map});

				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.Start, Output = GameKey.Pause});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.Back, Output = GameKey.Pause});

				//Menu-specific keys
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.Start, Output = GameKey.MenuConfirm});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.Back, Output = GameKey.MenuCancel});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.A, Output = GameKey.MenuConfirm});
				GamepadInputs.Add(new KeyConfigEntry<Buttons> {Input = Buttons.B, Output = GameKey.MenuCancel});
			}

			if (joystick)
			{ 
				JoystickInputs.Clear();

				// Inputs here are button indices into the joystick's Buttons array; an index the
				// device does not have is skipped during polling.
				JoystickInputs.Add(new KeyConfigEntry<int> {Input = 1, Output = GameKey.Jump });
				JoystickInputs.Add(new KeyConfigEntry<int> {Input = 0, Output = GameKey.Bite });
				JoystickInputs.Add(new KeyConfigEntry<int> {Input = 2, Output = GameKey.Scream });
				JoystickInputs.Add(new KeyConfigEntry<int> {Input = 3, Output = GameKey.Interact });
				JoystickInputs.Add(new KeyConfigEntry<int> {Input = 4, Output = GameKey.Run});
				JoystickInputs.Add(new KeyConfigEntry<int> {Input = 5, Output = GameKey.Run});

				JoystickInputs.Add(new KeyConfigEntry<int> {Input = 9, Output = GameKey.Pause});
				JoystickInputs.Add(new KeyConfigEntry<int> {Input = 8, Output = GameKey.Pause});

				JoystickInputs.Add(new KeyConfigEntry<int> { Input = 9, Output = GameKey.MenuConfirm});
				JoystickInputs.Add(new KeyConfigEntry<int> { Input = 8, Output = GameKey.MenuCancel});
				JoystickInputs.Add(new KeyConfigEntry<int> { Input = 1, Output = GameKey.MenuConfirm});
				JoystickInputs.Add(new KeyConfigEntry<int> { Input = 2, Output = GameKey.MenuCancel});
			}

			SaveInputConfiguration();
		}

		/// <summary>
		/// True during Press and Hold, meaning the key was pressed on this Update or is still held;
		/// Release and Off count as up.
		/// </summary>
		public static bool IsButtonDown(GameKey button)
		{
			return State[button] == GameKeyState.Press || State[button] == GameKeyState.Hold;
		}


		/// <summary>
		/// Runs before the state machine advances, so State still holds the previous Update's
		/// result. When both keys are pressed, a key that was already down wins: holding Left and
		/// then also pressing Right keeps Left and drops Right. If neither was down, both are
		/// dropped; if both were down, keyA is kept.
		/// </summary>
		private static void HandleMutuallyExclusiveButtons(GameKey keyA, GameKey keyB)
		{
			//Make sure that simultaneously pressing opposite directions isn't allowed
			if (!_Pressed[keyA] || !_Pressed[keyB])
				return;

			//If neither key is held down, both keys will be discarded
			if (!IsButtonDown(keyA) && !IsButtonDown(keyB))
			{
				_Pressed[keyA] = false;
				_Pressed[keyB] = false;
				return;
			}

			//Since only one key can be down at a time, discard the other key
			if (IsButtonDown(keyA))
				_Pressed[keyB] = false;
			else
				_Pressed[keyA] = false;
		}

		/// <summary>
		/// getExtraKeys may be null; otherwise it is called once per Update, and each key it
		/// returns counts as pressed before opposite directions are resolved.
		/// </summary>
		public static void Update(Func<GameKey[]> getExtraKeys)
		{
			// Pollers only ever set flags to true, so clearing first is what lets a released input
			// read as not pressed.
			PressedManager.Reset();
			UpdateKeyboard();
			if (_GamepadEnabled)
				UpdateGamepad();
			if (_JoystickEnabled)
				UpdateJoystick();
			UpdateTouch();

			if (getExtraKeys != null)
			{
				foreach (var key in getExtraKeys())
					_Pressed[key] = true;
			}

			// Must come after all sources have set their flags and before the loop below, because
			// it compares against the previous State values.
			HandleMutuallyExclusiveButtons(GameKey.Up, GameKey.Down);
			HandleMutuallyExclusiveButtons(GameKey.Left, GameKey.Right);

			// Each key moves one step per Update. A tap lasting one Update gives Off, Press,
			// Release, Off, while holding gives Press and then Hold until let go. Pressing again
			// on the Update right after Release goes straight to Press, so a quick re-press is
			// still seen as a new press.
			foreach (var key in AllKeys)
			{
				switch (State[key])
				{
					case GameKeyState.Off:
						if (_Pressed[key])
							State[key] = GameKeyState.Press;
						break;
					case GameKeyState.Press:
						if (_Pressed[key])
							State[key] = GameKeyState.Hold;
						else
							State[key] = GameKeyState.Release;
						break;
					case GameKeyState.Hold:
						if (!_Pressed[key])
							State[key] = GameKeyState.Release;
						break;
					case GameKeyState.Release:
						if (_Pressed[key])
							State[key] = GameKeyState.Press;
						else
							State[key] = GameKeyState.Off;
						break;
				}
			}
		}

		private static void UpdateKeyboard()
		{
			var state = Keyboard.GetState();

			foreach (var input in KeyboardInputs)
			{
				if (state.IsKeyDown(input.Input))
				{
					_Pressed[input.Output] = true;
				}
			}

			// F9 is checked outside KeyboardInputs, so SetDefaultInputs never removes it.
			if (state.IsKeyDown(Keys.F9))
			{
				_Pressed[GameKey.Debug] = true;
			}
		}

		private static void UpdateGamepad()
		{
			var state = GamePad.GetState(PlayerIndex.One);

			foreach (var input in GamepadInputs)
			{
				if (state.IsButtonDown(input.Input))
				{
					_Pressed[input.Output] = true;
				}
			}

			// Clicking both sticks at once sets Debug; this combination is not part of
			// GamepadInputs.
			if (state.IsButtonDown(Buttons.LeftStick) && state.IsButtonDown(Buttons.RightStick))
				_Pressed[GameKey.Debug] = true;
		}

		private static void UpdateJoystick()
		{
			var state = Joystick.GetState(0);
			// Axis 0 is read as horizontal and axis 1 as vertical, with negative meaning left or
			// up; devices with fewer than two axes give no analog directions.
			if (state.Axes.Length >= 2)
			{
				if (state.Axes[0] <= -ANALOG_THRESHOLD)
					_Pressed[GameKey.Left] = true;
				if (state.Axes[0] >= ANALOG_THRESHOLD)
					_Pressed[GameKey.Right] = true;

				if (state.Axes[1] <= -ANALOG_THRESHOLD)
					_Pressed[GameKey.Up] = true;
				if (state.Axes[1] >= ANALOG_THRESHOLD)
					_Pressed[GameKey.Down] = true;
			}

			// Only the first hat is read, and it adds to any directions already set by the axes.
			if (state.Hats.Length > 0)
			{
				var hat = state.Hats[0];

				if (hat.Up == ButtonState.Pressed)
					_Pressed[GameKey.Up] = true;
				if (hat.Down == ButtonState.Pressed)
					_Pressed[GameKey.Down] = true;
				if (hat.Left == ButtonState.Pressed)
					_Pressed[GameKey.Left] = true;
				if (hat.Right == ButtonState.Pressed)
					_Pressed[GameKey.Right] = true;
			}

			foreach (var input in JoystickInputs)
			{
				// The length check skips bindings whose index the connected joystick does not
				// have.
				if (state.Buttons.Length > input.Input && state.Buttons[input.Input] == ButtonState.Pressed)
				{
					_Pressed[input.Output] = true;
				}
			}

			// Buttons 10 and 11 held together set Debug, only on joysticks reporting at least 12
			// buttons.
			if (state.Buttons.Length >= 12)
			{
				if (state.Buttons[10] == ButtonState.Pressed && state.Buttons[11] == ButtonState.Pressed)
					_Pressed[GameKey.Debug] = true;
			}
		}

		private static void UpdateTouch()
		{
			// Returning here also keeps the scaling below from dividing by a zero width or height.
			if (_ViewRect.Width <= 0 || _ViewRect.Height <= 0)
				return;

			if (HasTouchSupport)
			{
				// Only the last entry of the touch collection is used; a new or moving touch
				// counts, a released one does not.
				TouchLocation? lastTouch = TouchPanel.GetState().LastOrDefault();
				if (lastTouch.HasValue && (lastTouch.Value.State == TouchLocationState.Pressed || lastTouch.Value.State == TouchLocationState.Moved))
				{
					_Pressed[GameKey.Touch] = true;
					LastTouchPoint = lastTouch.Value.Position.ToPoint();

					// Subtracting the view origin and scaling maps the point into a 320 by 180
					// space. Example: with a view rect at (80, 0) sized 1280 by 720, a touch at
					// (720, 360) becomes (640, 360) and then (160, 90). Points outside the view
					// rect give values outside that range, including negative ones.
					LastTouchPoint.X -= _ViewRect.X;
					LastTouchPoint.Y -= _ViewRect.Y;

					LastTouchPoint.X = (int) Math.Round(LastTouchPoint.X * 320d / _ViewRect.Width);
					LastTouchPoint.Y = (int) Math.Round(LastTouchPoint.Y * 180d / _ViewRect.Height);
				}
			}

			// The mouse is used only when no touch registered this Update; any of its three
			// buttons counts, and its position is converted the same way.
			if (!_Pressed[GameKey.Touch])
			{
				var mouseState = Mouse.GetState();
				if (mouseState.LeftButton == ButtonState.Pressed || mouseState.MiddleButton == ButtonState.Pressed || mouseState.RightButton == ButtonState.Pressed)
				{
					_Pressed[GameKey.Touch] = true;
					LastTouchPoint = mouseState.Position;

					LastTouchPoint.X -= _ViewRect.X;
					LastTouchPoint.Y -= _ViewRect.Y;

					LastTouchPoint.X = (int) Math.Round(LastTouchPoint.X * 320d / _ViewRect.Width);
					LastTouchPoint.Y = (int) Math.Round(LastTouchPoint.Y * 180d / _ViewRect.Height);
				}
			}
		}

		private enum TouchSupportKind
		{
			Unknown,
			Yes,
			No
		}
	}
}
