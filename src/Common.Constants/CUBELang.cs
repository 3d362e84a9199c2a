namespace Common.Constants
{
    /// <summary>
    /// The request language. The files spell each language several ways; every spelling is the same
    /// language, and ToString() gives back the spelling it was named by.
    /// </summary>
    public struct CUBELang : System.IEquatable<CUBELang>
    {
        private readonly string name;
        private readonly bool arabic;

        private CUBELang(string name, bool arabic)
        {
            this.name = name;
            this.arabic = arabic;
        }

        public static readonly CUBELang EN = new CUBELang("EN", false), En = new CUBELang("En", false), en = new CUBELang("en", false),
            E = new CUBELang("E", false), English = new CUBELang("English", false), CUBELang_EN = new CUBELang("CUBELang_EN", false);
        public static readonly CUBELang AR = new CUBELang("AR", true), Ar = new CUBELang("Ar", true), ar = new CUBELang("ar", true),
            Arabic = new CUBELang("Arabic", true), CUBELang_AR = new CUBELang("CUBELang_AR", true);

        public bool Equals(CUBELang other) => arabic == other.arabic;
        public override bool Equals(object obj) => obj is CUBELang other && Equals(other);
        public override int GetHashCode() => arabic ? 1 : 0;
        public override string ToString() => name ?? EN.name;
        public static bool operator ==(CUBELang left, CUBELang right) => left.Equals(right);
        public static bool operator !=(CUBELang left, CUBELang right) => !left.Equals(right);
    }
}
