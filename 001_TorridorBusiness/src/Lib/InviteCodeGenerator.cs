/*
 * Generates random invite codes, drawing each character from AllowedCharacters with a
 * cryptographic RNG and redrawing the whole code whenever the profanity filter flags it.
 */
using ProfanityFilter;
using System.Security.Cryptography;

namespace Torridor.Business.lib
{
    public class InviteCodeGenerator
    {
        public string AllowedCharacters { get; set; } = "ABCDEFGHJKLMNPQRSTUVWXYZ";

        public int CodeLength { get; set; } = 6;

        public InviteCodeGenerator()
        {
        }

        public string GenerateCode()
        {
            string code;
            bool hasProfanity;
            ProfanityFilter.ProfanityFilter pf = new ProfanityFilter.ProfanityFilter();

            do
            {
                // Each of the CodeLength positions picks its own uniform index, so the defaults of
                // 24 letters and length 6 give 24^6 = 191,102,976 possible codes.
                code = new string(Enumerable.Repeat(AllowedCharacters, CodeLength)
                                            .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)])
                                            .ToArray());
                hasProfanity = pf.ContainsProfanity(code);
            }
            while (hasProfanity);

            return code;
        }

        public string[] GenerateCodes(int count)
        {
            if (count <= 0)
                throw new ArgumentException("Count must be greater than zero.", nameof(count));

            // Codes are not compared with each other, so a batch can contain duplicates.
            string[] codes = new string[count];
            for (int i = 0; i < count; i++)
            {
                codes[i] = GenerateCode();
            }
            return codes;
        }
    }
}
