using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's host creates the bootstrapper application this names.
[assembly: BootstrapperApplication(typeof(ObsaVio.BackupBA.VelraRia))]
