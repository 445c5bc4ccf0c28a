/*
 * Tracks overall install progress across a package's components and forwards progress and log
 * reports to the install service. Log lines can also be copied to a timestamped file. MoveNext
 * adds one component's share to the base percentage, and each progress report is scaled into that
 * share.
 */
using System;
using System.IO;
using Tallelor.Services.Install;
using Tallelor.Utility;

namespace Tallelor.Installer.InstallEngine
{
  internal class InstallContext
  {
    private StreamWriter output;

    public LocalProgress<InstallProgressInfo> Progress { get; internal set; }
    public LocalProgress<InstallLogInfo> Log { get; internal set; }
    public InstallEngineBase InstallEngine { get; internal set; }
    public string PassKey { get; internal set; }

    private InstallService Service { get; set; }

    private double percentComplete = 0;

    private readonly double percentStep = 0;

    public InstallContext( InstallEngineBase installEngine, InstallService service, string passKey )
    {
      Service               = service;
      InstallEngine         = installEngine;

      // Each component gets an equal share of 100 percent; with 4 components the step is 25.
      percentStep = 100.0 / InstallEngine.PackageContents.Components.Count;

      // Turns a percentage local to one component into overall progress and writes it back into
      // the same info object. With 4 components and two MoveNext calls, a report of 40 becomes 50
      // + 25 × 0.4 = 60.
      Progress = new LocalProgress<InstallProgressInfo>( info =>
      {
        double totalPercent = percentComplete + ( percentStep * ( info.PercentComplete / 100.0 ) );
        info.PercentComplete = (int) totalPercent;
        service.SendInstallProgress( info );
      } );

      Log = new LocalProgress<InstallLogInfo>( info =>
      {
        // Lines reach the file only after OpenLog has opened it; otherwise messages go only to the
        // service.
        output?.WriteLine( $"{DateTime.Now.ToString( "O" )} - {info.LogMessageType}: {info.LogMessage}" );
        Service.SendLog( info );
      } );
    }

    public void CloseLog()
    {
      if ( output is null ) return;
      using ( output )
      {
        output.Flush();
        output.Close();
      }
    }

    public void OpenLog()
    {
      var datestr = DateTime.Now.ToString( "yyyyMMddHHmmssfff" );
      // Without a log root path no file is opened, and logging goes only to the service.
      var logRootPath = System.SystemInfo.HardwareInfo.TargetPathInfo.GetRootPaths( System.Hardware.RootPaths.LogRoot );
      if ( logRootPath is null ) return;

      string directory = Path.Combine( logRootPath, "installer" );
      if ( !Directory.Exists( directory ) )
        Directory.CreateDirectory( directory );

      // The millisecond timestamp gives each run its own file name. AutoFlush keeps the file
      // current after each line.
      output = new( new FileStream( Path.Combine( directory, "install-" + datestr + ".log" ), FileMode.Create ) )
      {
        AutoFlush = true
      };
    }

    internal void MoveNext()
    {
      percentComplete += percentStep;
    }
  }
}
