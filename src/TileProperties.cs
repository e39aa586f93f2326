/*
 * Loads effect, animation and damage tables for all 4096 tile indices from the "tiles" resource:
 * one byte per tile, then one damage byte per damage tile.
 */
using System.IO;

namespace renbezo
{
	internal static class TQTileProperties
	{
		public static readonly TileProperty[] TileEffect = new TileProperty[4096];
		public static readonly TileAnimation[] TileAnimation = new TileAnimation[4096];
		public static readonly int[] TileDamage = new int[4096];
		
		public static void Initialize()
		{
			using (var stream = TQData.GetFile("tiles"))
			{
				using (var reader = new BinaryReader(stream))
				{
					var damageTiles = new int[64];
					var damageTileCount = 0;
					for (var i = 0; i < 4096; i++)
					{
						//Format: aaap pppp (a = animation, p = properties)
						var tileData = reader.ReadByte();
						TileEffect[i] = (TileProperty) (tileData & 31);
						TileAnimation[i] = (TileAnimation) ((tileData & 224) >> 5);

						if (TileEffect[i] == TileProperty.Damage)
						{
							damageTiles[damageTileCount] = i;
							damageTileCount++;
						}
					}

					//Read damage values
					for (var i = 0; i < damageTileCount; i++)
					{
						// Damage tiles were collected in index order, so the damage bytes are
						// assigned to them in that same order.
						TileDamage[damageTiles[i]] = reader.ReadByte();
					}
				}
			}
		}
	}
}
