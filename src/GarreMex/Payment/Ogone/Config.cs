/*
 * Holds the Ogone account settings and secrets. Default loads them from the etc store on first
 * read and keeps them, and a setter can replace them before that.
 */
using ACL.Sys;

namespace GarreMex.Payment.Ogone;

internal class Config
{
    public string PSPID;
    public string SHAIn;
    public string SHAOut;
    public string URL;
    public bool Active;

    private static Config _Default;

    internal static Config Default
    {
        get
        {
            return _Default
                ??= EtcHandler<Config>.LoadOrCreate("PAYMENT_OGONE_CONFIG",
                    Tools.GetFullEtcPath("Ogone"));
        }
        set
        {
            _Default = value;
        }
    }
}
