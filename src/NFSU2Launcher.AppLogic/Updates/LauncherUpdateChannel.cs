namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Canal de publication du launcher.
/// </summary>
public static class LauncherUpdateChannel
{
    /// <summary>Drapeau de build : canal de validation.</summary>
    public const bool IsValidation =
#if LAUNCHER_UPDATE_VALIDATION
        true;
#else
        false;
#endif

    /// <summary>URL de base des mises à jour.</summary>
    public const string Origin = "https://nfs-update.example/";

    /// <summary>Politique de confiance embarquée dans CE build.</summary>
    public static TrustedSignerPolicy CreatePolicy() => new(SignerPublicKeySha256);

    /// <summary>
    /// Empreintes SHA-256 des clés publiques de signature de confiance.
    /// </summary>
    public static IReadOnlyList<string> SignerPublicKeySha256 { get; } = TrustedSigners.ProductionPublicKeySha256;
}
