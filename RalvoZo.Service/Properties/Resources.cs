namespace RalvoZo.Service.Properties
{
  using System.Drawing;
  using System.Resources;

  /// <summary>
  /// Strongly typed access to Resources.resx, in the shape the designer gives it.
  /// </summary>
  internal class Resources
  {
    private static ResourceManager resourceMan;

    internal static ResourceManager ResourceManager
    {
      get
      {
        if (resourceMan == null)
        {
          // The base name must match the embedded resource name, or every lookup throws.
          resourceMan = new ResourceManager("RalvoZo.Service.Properties.Resources", typeof(Resources).Assembly);
        }
        return resourceMan;
      }
    }

    internal static Bitmap control_pause
    {
      // The cast leaves null as null when the resource has no object under this name.
      get { return (Bitmap)ResourceManager.GetObject("control_pause"); }
    }

    internal static Bitmap control_play
    {
      get { return (Bitmap)ResourceManager.GetObject("control_play"); }
    }
  }
}
