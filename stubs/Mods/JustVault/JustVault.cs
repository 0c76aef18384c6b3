// Stand-in for the Just Vault mod (com.brightfen.justvault): its plugin and its VaultController type, which Compat looks for.
using BepInEx;

namespace JustVault
{
    [BepInPlugin("com.brightfen.justvault", "Just Vault", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    // Compat finds Just Vault by this type's name.
    public class VaultController
    {
    }
}
