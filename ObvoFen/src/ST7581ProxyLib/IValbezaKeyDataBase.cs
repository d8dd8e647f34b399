namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// Key store that the caller of Dh960ST7581Adapter hands in: the read and write keys of the
    /// meter at the given address (its hex string), false when it holds none.
    /// </summary>
    public interface IValbezaKeyDataBase
    {
        bool GetKeys(string aca, out string readKey, out string writeKey);
    }
}
