namespace QuanoVex;

/// <summary>Raw port text I/O shared by the handshake, AUTH and flash paths.</summary>
public sealed partial class SelrivanProgrammer
{
    /// <summary>Writes text that already ends in "\n", under the same port lock as WriteCommand.</summary>
    private void WriteLine(string text)
    {
        var p = _port;
        if (p == null || !p.IsOpen) return;
        lock (p)
        {
            if (!p.IsOpen) return;
            p.Write(text);
        }
    }

    /// <summary>Whatever has arrived on the port as text; "" when nothing has or the port is closed.</summary>
    public string ReadAvailable()
    {
        var p = _port;
        if (p == null || !p.IsOpen) return "";
        lock (p)
        {
            try
            {
                return p.IsOpen && p.BytesToRead > 0 ? p.ReadExisting() : "";
            }
            catch (TimeoutException) { return ""; }
            catch (InvalidOperationException) { return ""; }
        }
    }
}
