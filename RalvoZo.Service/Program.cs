namespace RalvoZo.Service
{
  using System;
  using System.Windows.Forms;
  using System.Threading;

  /// <summary>
  /// Service Hosting Entrypoint
  /// </summary>
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]

    static void Main()
    {
      // Mutex check, only one instance of host application is allowed to run.
 
      Mutex _mutex = new Mutex(false, "RalvoZo.Service");

      // A zero timeout makes a second instance return at once instead of waiting for the first to
      // exit.
      if (_mutex.WaitOne(0, false))
      {
         Application.EnableVisualStyles();

         Application.SetCompatibleTextRenderingDefault(false);

         Application.Run(new MainForm());

      }
      // The mutex is closed when the form ends or the instance exits at once.
      _mutex.Close();
 
        } 

  }

}
