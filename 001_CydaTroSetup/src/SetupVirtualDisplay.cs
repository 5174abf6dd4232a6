/*
 * Installs the virtual display package for the booth role and returns a status message built from
 * keys looked up through t.
 */
using System.Runtime.InteropServices;
using CydaTro.Core.Tools;
using CydaTro.Core.Tools.Windows;

namespace CydaTro.Setup;

internal static class SetupVirtualDisplay
{
	public static string Install(Func<string, string> t)
	{
		string appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CydaTro Online Edition");
		// If the package folder is missing, nothing runs.
		if (!Directory.Exists(VirtualDisplayPackage.PackageDirectory(appRoot))) return t("vddUnavailable");
		// All consent flags are fixed true; only OS and architecture come from the machine.
		VirtualDisplayGuardFacts facts = new() { IsWindows = OperatingSystem.IsWindows(), IsX64 = RuntimeInformation.OSArchitecture == Architecture.X64, Role = "booth", PinAuthorized = true, ExplicitConsent = true, MaintenanceLock = true, AllowedByAdmin = true };
		VirtualDisplayResult result = new VirtualDisplayService(new WindowsVirtualDisplayRunner(), new WindowsPackageFileInspector(), appRoot, ElevatedFileAcl.ProtectedStore(JsonFileOwnershipStore.DefaultPath)).Execute(VirtualDisplayAction.Install, facts);
		// Failure appends the result detail; a restart notice goes on a new line.
		return (result.Status == VirtualDisplayResultStatus.Done ? t("vddDone") : t("vddFailed") + " " + result.Detail) + (result.RestartRequired ? "\n" + t("vddRestart") : "");
	}
}
