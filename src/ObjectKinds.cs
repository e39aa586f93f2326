namespace renbezo
{
	// Bit indices of TQGameData.Powerups: the pause panel shows 0..ShotLevel2, pickups up to Roll animate,
	// from Shield on a pickup vanishes at once, ElevatorCard..Starfruit are the items completion counts
	internal enum PowerupType
	{
		Run,
		Glide,
		Stomp,
		WallGrab,
		DoubleJump,
		Swim,
		HighJump,
		StrongBite,
		ShotLevel2,
		SuperScream,
		RainbowWing,
		ElevatorCard,
		RocketKey,
		Battery,
		Starfruit,
		Roll,
		Shield,
		/// <summary>
		/// PickupObject treats Fly as "no powerup": the three-argument constructor passes it, and a
		/// Powerup pickup given Fly throws.
		/// </summary>
		Fly
	}

	/// <summary>
	/// Kinds up to WeakSoundDownSlow are screams; Stomp, Shit and Flame each have their own update
	/// branch.
	/// </summary>
	internal enum ProjectileType
	{
		WeakSound,
		WeakSoundUpOnly,
		WeakSoundUpFast,
		WeakSoundUpSlow,
		WeakSoundDownSlow,
		StrongSound,
		Stomp,
		Shit,
		Flame
	}

	internal enum ProjectileOrigin
	{
		/// <summary>
		/// Only Galdelio marks a projectile as friendly; every other origin is hostile.
		/// </summary>
		Galdelio,
		Other
	}

	internal enum PickupType
	{
		MaxHealth,
		Millet,
		Broggle,
		Almond,
		Feather,
		Powerup
	}

	internal enum WaterfowlKind
	{
		Mallard,
		Goose,
		CanadaGoose
	}

	internal enum WaterfowlAction
	{
		Walk,
		Pause,
		Fly,
		Fall,
		Swim,
		Quack
	}

	internal enum WaterfowlSolidityCheckResult
	{
		None,
		Solid,
		WaterShallow,
		WaterDeep
	}

	internal enum RodentType
	{
		GreyRat,
		BrownRat,
		BlackRat
	}

	internal enum RodentAction
	{
		Walk,
		Run,
		Watch,
		Pounce
	}

	internal enum MineKind
	{
		Bouncing,
		Seeking,
		Alternate
	}

	internal enum GhoydraAction
	{
		Swim,
		Fly,
		Hover,
		Swoop,
		Fall,
		Stand,
		Walk
	}

	internal enum GaldelioMovementType
	{
		Walk,
		Run,
		Jump,
		Glide,
		Stomp,
		Grab,
		Perch,
		Interact,
		TakeDamage,
		Look,
		Fade
	}
}
