/*
 * Keeps the game settings in static fields and stores them as a five-byte binary file under the
 * user's application data folder. LoadOptions falls back to SetToDefault when that file is missing
 * or reading it throws. The volumes are passed through to TQAudio, and touch zoom is kept as an
 * integer step.
 */
namespace renbezo {

using System;
using System.IO;

using Microsoft.Xna.Framework;

internal static class TQGameOptions {
    private const Int32 CONFIG_VERSION = 1;

    public static MinimapOption MinimapLocation;

    public const TouchInputsSetting DefaultTouchSetting = TouchInputsSetting.Disabled;

    private static Int32  _TouchZoomStep = 0;

    public static String ConfigFileName => Path.Combine(
        Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ),
        "RenbeZoDemo",
        "tq.cfg"
    );
    public static Boolean HasConfigFile => File.Exists( TQGameOptions.ConfigFileName );
    public static TouchInputsSetting TouchInputs =>
        TouchInputsSetting.Disabled;
    public static Int32 TouchZoomStep {
        get => TQGameOptions._TouchZoomStep;
        // Clamping keeps the step in 0..7, so it also fits the single byte that SaveOptions
        // writes.
        set => TQGameOptions._TouchZoomStep = Math.Clamp( value, 0, 7 );
    }
    public static Double TouchZoom {
        // Each step adds 0.08 to a base of 0.68, so step 0 gives 0.68 and step 7 gives 1.24.
        get => ( TQGameOptions._TouchZoomStep * 0.08 ) + 0.68;
        // Rounds to the nearest step and then clamps it; for example, 1.00 gives (1.00 - 0.68) /
        // 0.08 = 4.
        set => TQGameOptions.TouchZoomStep = (Int32)Math.Round( ( value - 0.68 ) / 0.08 );
    }

    public static Int32 SoundVolume {
        get => TQAudio.SoundVolume;
        set => TQAudio.SoundVolume = value;
    }
    public static Int32 MusicVolume {
        get => TQAudio.MusicVolume;
        set => TQAudio.MusicVolume = value;
    }

    public static void LoadOptions() {
        Boolean loaded = false;
        if( TQGameOptions.HasConfigFile ) {
            try {
                using FileStream       fs = new FileStream( TQGameOptions.ConfigFileName, FileMode.Open );
                using BinaryReader     br = new BinaryReader( fs );
                // When the version byte is below CONFIG_VERSION, the other bytes are not read and
                // the current values stay, yet the load still counts as successful.
                if( br.ReadByte() >= TQGameOptions.CONFIG_VERSION ) {
                    TQGameOptions.MinimapLocation = (MinimapOption)br.ReadByte();
                    // Skips the byte that SaveOptions writes as zero, so the fields after it stay
                    // aligned.
                    br.ReadByte();
                    TQGameOptions.TouchZoomStep = br.ReadByte();
                    Byte volumes = br.ReadByte();
                    // Sound is in the high four bits and music in the low four, so 0x35 gives
                    // sound 3 and music 5.
                    TQGameOptions.SoundVolume = ( volumes & 0xF0 ) >> 4;
                    TQGameOptions.MusicVolume = volumes & 0x0F;
                }

                loaded = true;
            } catch {
                // A short or unreadable file ends up here, and SetToDefault below overwrites any
                // fields that were already read.
                loaded = false;
            }
        }

        if( !loaded ) {
            TQGameOptions.SetToDefault();
        }
    }

    public static void SaveOptions() {
        using FileStream   fs = new FileStream( TQGameOptions.ConfigFileName, FileMode.Create );
        using BinaryWriter bw = new BinaryWriter( fs );
        bw.Write( (Byte)TQGameOptions.CONFIG_VERSION );
        bw.Write( (Byte)TQGameOptions.MinimapLocation );
        bw.Write( (Byte)0 );
        bw.Write( (Byte)TQGameOptions.TouchZoomStep );
        // Packs both volumes into one byte that LoadOptions splits by nibble, so each one is read
        // back in the range 0..15.
        bw.Write( (Byte)( ( TQGameOptions.SoundVolume << 4 ) | TQGameOptions.MusicVolume ) );
    }

    public static void SetToDefault() {
        TQGameOptions.MinimapLocation = MinimapOption.Behind;
        TQGameOptions.TouchZoom = 1.00d;
        TQGameOptions.SoundVolume = 3;
        TQGameOptions.MusicVolume = 3;
    }
}
}
