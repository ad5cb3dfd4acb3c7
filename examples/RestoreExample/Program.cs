/*
 * A command-line version of what the settings and restore dialogs do. setup writes the Google
 * credentials and proxy type to the settings file. list prints each backup row that Restorer
 * offers, with its tick. restore posts every ticked row. Restorer works from the saved settings,
 * so setup has to run first. Any exception ends with exit code 1 and prints its type and message;
 * an unknown command ends with 2.
 */
using System;
using IxleVio;

namespace RestoreExample {
    /// <summary>
    /// The caller's part: what a settings dialog and a restore dialog do.
    /// RestoreExample setup USER PASSWORD PROXYTYPE | list | restore
    /// </summary>
    public static class Program {
        public static int Main(string[] args) {
            try {
                // A missing word after setup throws IndexOutOfRangeException, which the catch
                // below turns into exit code 1.
                switch (args.Length > 0 ? args[0] : string.Empty) {
                    case "setup":
                        Settings settings = new Settings(true);
                        settings.GoogleUser = args[1];
                        settings.GooglePasswd = args[2];
                        // Enum.Parse matches None, IE or Normal by name; any other text throws
                        // ArgumentException, which also ends with exit code 1.
                        settings.Proxy.ProxyType = (ProxyGoogleSettings.ProxyTypes)Enum.Parse(typeof(ProxyGoogleSettings.ProxyTypes), args[3]);
                        settings.Save();
                        Console.WriteLine("saved " + Settings.GetFilePath());
                        return 0;
                    case "list":
                        foreach (GridContact row in new Restorer().GridContacts) {
                            Console.WriteLine((row.CbColumn ? "[x] " : "[ ] ") + row.ContactColumn + "  " + row.Path);
                        }
                        return 0;
                    case "restore":
                        Restorer restorer = new Restorer();
                        foreach (GridContact row in restorer.GridContacts) {
                            // Rows left unticked are skipped, so running restore again posts only
                            // what is still ticked.
                            if (row.CbColumn) {
                                restorer.RestoreContact(row.Path);
                                Console.WriteLine("restored " + row.ContactColumn);
                            }
                        }
                        return 0;
                    default:
                        Console.Error.WriteLine("usage: RestoreExample setup USER PASSWORD None|IE|Normal | list | restore");
                        return 2;
                }
            } catch (Exception e) {
                Console.Error.WriteLine(e.GetType().FullName + ": " + e.Message);
                return 1;
            }
        }
    }
}
