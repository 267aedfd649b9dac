/*
 * Stand-in for the WScript.Shell COM object, compiled into both programs off Windows, where Mono has
 * no COM. Being in the global namespace, this Type hides System.Type for the programs' class Orbita:
 * GetTypeFromProgID("WScript.Shell") gives the Shell class below, any other ProgID goes on to
 * System.Type. A shortcut is a plain text file with its target, working folder and icon, one a line.
 */
using System.IO;

static class Type
{
    public static System.Type GetTypeFromProgID(string progID)
    {
        return progID == "WScript.Shell" ? typeof(Shell) : System.Type.GetTypeFromProgID(progID);
    }
}

public class Shell
{
    public Shortcut CreateShortcut(string path)
    {
        var link = new Shortcut { FullName = path };
        if (File.Exists(path))
        {
            string[] lines = File.ReadAllLines(path);
            link.TargetPath = lines[0];
            link.WorkingDirectory = lines[1];
            link.IconLocation = lines[2];
        }
        return link;
    }
}

public class Shortcut
{
    public string FullName, TargetPath, WorkingDirectory, IconLocation;

    public void Save()
    {
        File.WriteAllLines(FullName, new[] { TargetPath, WorkingDirectory, IconLocation });
    }
}
