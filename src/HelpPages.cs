/*
 * Parses the binary "help" file into menu entries and help pages, then hands pages out by
 * position. LoadPages must run before GetPage and empties both lists first, so reloading replaces
 * them. Each page carries image regions cut from the shared "help" bitmap, text blocks, and flags
 * that block stepping backward or forward.
 */
using System.Collections.Generic;
using System.IO;
using static renbezo.Constants;

namespace renbezo
{
	class TQHelpPage
	{
		public int Index;
		public readonly List<TQHelpImage> Images = new List<TQHelpImage>();
		public readonly List<TQHelpText> Texts = new List<TQHelpText>();
		public bool CannotGoBack;
		public bool CannotGoForward;
	}

	static class TQHelpPages
	{
		static readonly List<TQHelpPage> _Pages = new List<TQHelpPage>();
		public static readonly TQBmp HelpImages = new TQBmp("help");

		public static readonly List<TQHelpMenuOption> MenuPages = new List<TQHelpMenuOption>();

		public static TQHelpPage GetPage(int index)
		{
			return _Pages[index];
		}

		public static void LoadPages()
		{
			_Pages.Clear();
			MenuPages.Clear();
			using (Stream fs = TQData.GetFile("help"))
			using (BinaryReader f = new BinaryReader(fs, System.Text.Encoding.ASCII))
			{
				// The file opens with a one-byte menu count; each entry is a little-endian 16-bit
				// page index followed by a 16-character name padded with spaces.
				int pageCount = f.ReadByte();
				for (int i = 0; i < pageCount; i++)
				{
					int pageIndex = f.ReadUInt16();
					string name = new string(f.ReadChars(16)).Trim();
					MenuPages.Add(new TQHelpMenuOption { Name = name, PageIndex = pageIndex });
				}

				// Pages fill the rest of the stream, so a page's index is simply its order in the
				// file.
				while (fs.Position < fs.Length)
				{
					TQHelpPage helpPage = new TQHelpPage();
					helpPage.Index = _Pages.Count;
					int segmentA = f.ReadByte();
					int segmentB = f.ReadByte();
					// Header byte A packs the no-back flag in bit 7, the no-forward flag in bit 6
					// and the image count in the low six bits (0–63); byte B is the text count.
					helpPage.CannotGoBack = (segmentA & 0b1000_0000) != 0;
					helpPage.CannotGoForward = (segmentA & 0b0100_0000) != 0;

					// 6 bit count
					segmentA &= 0b0011_1111;
					for (int i = 0; i < segmentA; i++)
					{
						TQHelpImage image = default(TQHelpImage);
						int dstOffset = f.ReadUInt16();
						// Positions are stored as one linear offset into the screen, split back
						// into row and column by the screen width.
						image.Dst.X = dstOffset % SCREEN_WIDTH;
						image.Dst.Y = dstOffset / SCREEN_WIDTH;
						image.Src = new Microsoft.Xna.Framework.Rectangle(f.ReadUInt16(), f.ReadUInt16(), f.ReadByte(), f.ReadByte());
						image.BestiaryID = f.ReadSByte();
						helpPage.Images.Add(image);
					}

					for (int i = 0; i < segmentB; i++)
					{
						TQHelpText text = default(TQHelpText);
						int dstOffset = f.ReadUInt16();
						text.Dst.X = dstOffset % SCREEN_WIDTH;
						text.Dst.Y = dstOffset / SCREEN_WIDTH;
						int quickDigits = f.ReadUInt16();
						// The top two bits give alignment 0–3 minus one: 00 → -1 (left), 01 → 0
						// (centred), 10 or 11 → right. The low 14 bits are the text length in
						// characters.
						text.Alignment = ((quickDigits & 0b1100_0000_0000_0000) >> 14) - 1;
						quickDigits &= 0b0011_1111_1111_1111;
						text.Color = f.ReadByte();
						text.ShadowColor = f.ReadByte();
						text.BestiaryID = f.ReadSByte();
						text.Text = new string(f.ReadChars(quickDigits));
						helpPage.Texts.Add(text);
					}
					_Pages.Add(helpPage);
				}
			}
		}
	}
}
