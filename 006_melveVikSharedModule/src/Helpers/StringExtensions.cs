/*
 * String helpers shared by the modules.
 */
using System.Linq;

namespace melveVik.SharedModule.Helpers
{
    public static class StringExtensions
    {
        /// <summary>
        /// Removes every white-space character, including those inside the text. Null stays null.
        /// </summary>
        public static string RemoveStringWhitespace(this string text)
        {
            return text == null ? null : new string(text.Where(character => !char.IsWhiteSpace(character)).ToArray());
        }
    }
}
