/*
 * Turns the command-line arguments into settings on one ADReader and then runs its WriteFile,
 * unless a help argument was given, in which case only the usage text is printed.
 */
using System;

namespace ADReader
{
    class Program
    {
        static void Main(string[] args)
        {
            // Cleared by a help argument anywhere in the list, so nothing is searched or written
            // even if other options were given with it.
            bool _go = true;
            ADReader reader = new ADReader();

            // Arguments are applied in order, so a later /key= or /file= overrides an earlier one;
            // unrecognised arguments are ignored without a message.
            foreach (string arg in args)
            {
                // /h and /help are matched case-insensitively, but the option names in the else
                // branch are matched case-sensitively.
                if (arg == "?" || arg == "/?" || arg.ToLower() == "/h" || arg.ToLower() == "/help")
                {
                    _go = false;
                    Console.WriteLine(@"Usage:");
                    Console.WriteLine(@" Starting the application with no arguments " + 
                        "\n will run it using the default values " +
                        "\n shown bellow\n");
                    Console.WriteLine(@"Optional arguments:");
                    Console.WriteLine(@" /key=[property] " +
                        "\t writes the value of the given key, " +
                        "\r\n\t\t\t default: proxyaddresses" + Environment.NewLine);
                    Console.WriteLine(@" /filter=[filter] " +
                        "\t filter in LDAP format, " +
                        "\r\n\t\t\t default: (proxyaddresses=*)" + Environment.NewLine);
                    Console.WriteLine(@" /path=[outputpath] " +
                        "\t path in which the output-file will be generated, " +
                        "\r\n\t\t\t default: current directoty"+Environment.NewLine);
                    Console.WriteLine(@" /file=[outputfilename] " +
                        "\t output-filename, " +
                        "\r\n\t\t\t default: admaillist.csv" + Environment.NewLine);
                    Console.WriteLine(@"Other arguments:");
                    Console.WriteLine(@" /debug" +
                        "\t\t will write allmost everything to the console :-)" + Environment.NewLine);
                    Console.WriteLine(@" /simulate " +
                        "\t\t will just simulate |-)" + Environment.NewLine);
                    Console.WriteLine(@" /? /h /help " +
                        "\t\t this message ;-)" + Environment.NewLine);
                }
                else
                {
                    if (arg == ADReader.Arg_Debug)
                    {
                        reader.WriteMessages = arg == ADReader.Arg_Debug;
                    }

                    if (arg.StartsWith(ADReader.Arg_Key_Property))
                    {
                        // Replace strips every occurrence of the prefix; for example, "/key=mail"
                        // gives the key "mail".
                        reader.Key = arg.Replace(ADReader.Arg_Key_Property, string.Empty);
                    }

                    if (arg.StartsWith(ADReader.Arg_Filter))
                    {
                        // The filter text is not checked here; an invalid filter fails when
                        // FindAll runs, RunSearch prints the exception, and nothing is written.
                        reader.SearchFilter = arg.Replace(ADReader.Arg_Filter, string.Empty);
                    }

                    if (arg.StartsWith(ADReader.Arg_Path))
                    {
                        reader.Path = arg.Replace(ADReader.Arg_Path, string.Empty);
                    }

                    if (arg.StartsWith(ADReader.Arg_File))
                    {
                        reader.Filename = arg.Replace(ADReader.Arg_File, string.Empty);
                    }

                    if (arg == ADReader.Arg_Simulate)
                    {
                        reader.Simulate = arg == ADReader.Arg_Simulate;
                    }     
                }
            }

            if (_go)
            {
                if (reader.WriteMessages) Console.WriteLine(@"starting process..");
                // Runs the search and the file write in one call; ADReader prints its own errors,
                // so none reach this method.
                reader.WriteFile();
                if (reader.WriteMessages) Console.WriteLine(@"done.");
            }
        }
    }
}
