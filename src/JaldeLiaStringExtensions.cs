namespace OblaVan
{
    internal static class JaldeLiaStringExtensions
    {
        // Über Programmstarts hinweg gleichbleibender Hashwert (FNV-1a), z. B. für Animationsversätze.
        public static int GetStableHashCode(this string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in value ?? "")
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }
    }
}
