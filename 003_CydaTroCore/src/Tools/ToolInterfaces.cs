namespace CydaTro.Core.Tools;

/// <summary>Leest bestanden van een pakket: SHA-256 en Authenticode-handtekening.</summary>
public interface IPackageFileInspector
{
    /// <summary>Kleine-letter-hex SHA-256, of null als het bestand ontbreekt.</summary>
    string? Sha256(string path);

    SignatureCheck VerifySignature(string path);
}

/// <summary>Start, bewaakt en stopt het eigen OpenRGB-proces.</summary>
public interface IOpenRgbProcessHost
{
    OwnedProcess Start(string exePath, IReadOnlyList<string> arguments, string workingDirectory);

    bool IsAlive(OwnedProcess p);

    int? ExitCode(OwnedProcess p);

    bool Stop(OwnedProcess p);
}

/// <summary>Download, controle en uitvoering van de VC++-installer.</summary>
public interface IVcRedistRunner
{
    /// <summary>Pad van het gedownloade bestand, of null als niets op schijf kwam.</summary>
    Task<string?> DownloadAsync(string url, CancellationToken ct);

    SignatureCheck VerifySignature(string path);

    Version? FileVersion(string path);

    int Run(string path, IReadOnlyList<string> arguments);

    void Delete(string path);
}

/// <summary>Detectie, installatie en verwijdering van de virtuele-schermdriver.</summary>
public interface IVirtualDisplayDriverRunner
{
    VirtualDisplayDetection Detect();

    DriverActionOutcome Install(string infPath, string settingsSource);

    DriverActionOutcome Uninstall(IReadOnlyCollection<string> instanceIds);
}

/// <summary>Bewaart de instance-id's van de door TORRINIA zelf geïnstalleerde virtuele schermen.</summary>
public interface IVirtualDisplayOwnershipStore
{
    IReadOnlyList<string> Load();

    void Save(IReadOnlyList<string> instanceIds);
}
