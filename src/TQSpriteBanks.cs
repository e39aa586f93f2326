/*
 * Holds every sprite bank from the "sprites" data file, loaded once when the class is first used,
 * and finds banks by name. The bank count is the file length divided by the 98-byte record size.
 */
using System.IO;

namespace renbezo
{
    internal static class SpriteBanks
    {
        private static readonly TQSpriteBank[] _SpriteBanks = LoadSpriteBanks();

        public static TQSpriteBank GetBank(string bank) => _SpriteBanks[GetBankIndexNumber(bank)];
        public static TQSpriteFrame GetFrame(string bank, int index) => _SpriteBanks[GetBankIndexNumber(bank)][index];

        public static int GetBankIndexNumber(string bankName)
        {
            bankName = bankName.ToUpperInvariant();
            // Names longer than 20 keep their last 20 characters, the width of the stored name
            // field.
            if (bankName.Length > 20)
                bankName = bankName.Substring(bankName.Length - 20);
            
            for (int test = 0; test < _SpriteBanks.Length; test++)
                if (_SpriteBanks[test].Name == bankName)
                    return test;
            
            // -1 means no match; GetBank and GetFrame pass it straight to the array index, which
            // throws IndexOutOfRangeException.
            return -1;
        }

        private static TQSpriteBank[] LoadSpriteBanks()
        {
            using(var stream = TQData.GetFile("sprites"))
            using(var reader = new BinaryReader(stream))
            {
                var banks = new TQSpriteBank[stream.Length / 98];
                for(int i = 0; i < banks.Length; i++)
                    banks[i] = new TQSpriteBank(reader);
                return banks;
            }
        }
    }

}
