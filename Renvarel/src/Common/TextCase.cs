/*
 * Enumerates six grammatical cases with fixed integer codes from zero to five.
 */
using Newtonsoft.Json;

namespace Renvarel.Common
{
    public enum TextCase
    {
        Nominative = 0,
        Genitive = 1,
        Dative = 2,
        Accusative = 3,
        Instrumental = 4,
        Prepositional = 5
    }
}
