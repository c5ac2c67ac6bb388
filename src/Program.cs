/*
 * A command-line tool that adds, appends, removes or deletes the value of one environment variable
 * at the Process, User or Machine level, then tells other windows that the environment changed.
 * ReadFlags checks the four arguments and stores them in static fields. Main reads the current
 * value and may change the requested action based on what it finds. It then builds the new value,
 * writes it, and broadcasts the change. Main returns -1 when the arguments are invalid or an
 * exception occurs, and 0 otherwise, including the cases where nothing needs to be done.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace SetPathEnvVar
{
    class Program
    {
        /// <summary>
        /// ReadFlags sets these fields once, and Main then reads them. VarAction is the one
        /// exception, because Main may rewrite it before building the new value.
        /// </summary>
        private static string VarName;
        private static Action VarAction;
        private static EnvironmentVariableTarget Target;
        private static string VarValue;
        /// <summary>
        /// The window handle, message and flag used to broadcast WM_SETTINGCHANGE to all top-level
        /// windows after the variable is written.
        /// </summary>
        private static IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        private static int WM_SETTINGCHANGE = 0x001a;
        private static uint SMTO_ABORTIFHUNG = 0x0002;
        private static bool IsPathVar = false;
        /// <summary>
        /// Milliseconds to sleep before every exit from Main, whether it succeeds, fails or does
        /// nothing.
        /// </summary>
        private static int waittime = 0;
        /// <summary>
        /// The names must stay lowercase, because ReadFlags lowercases the argument before
        /// Enum.Parse. add replaces the value, append concatenates, remove cuts part of it out, and
        /// delete clears the whole variable.
        /// </summary>
        public enum Action { add, remove, append, delete };
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd, int Msg, IntPtr wParam,
            string lParam, uint fuFlags, uint uTimeout, IntPtr lpdwResult);
        private static void ShowUsage()
        {
            Console.WriteLine("Use: [app] [env var name] [add|delete|remove|append] [Machine|Process|User] [value]");
        }

        /// <summary>
        /// Returns true only when every field is filled and usable. Any failure prints the usage
        /// text or an exception message and returns false.
        /// </summary>
        private static bool ReadFlags(string[] args)
        {
            try
            {
                if (args.Length != 4 || string.IsNullOrEmpty(args[0]) || string.IsNullOrEmpty(args[1]) || string.IsNullOrEmpty(args[2]) || string.IsNullOrEmpty(args[3]))
                {
                    ShowUsage();
                    return false;
                }
                // The action is checked before it is trimmed, so "ADD" passes but " add" is
                // rejected here.
                if (args[1].ToLower() != "add" && args[1].ToLower() != "remove" && args[1].ToLower() != "delete" && args[1].ToLower() != "append")
                {
                    ShowUsage();
                    return false;
                }
                VarName = args[0].Trim();
                VarAction = (Action)Enum.Parse(typeof(Action), args[1].Trim().ToLower());
                // Enum.Parse here is case-sensitive, so "machine" throws and is reported through
                // the catch below. It also accepts numeric strings, so "0" is read as Process.
                Target = (EnvironmentVariableTarget)Enum.Parse(typeof(EnvironmentVariableTarget), args[2].Trim());
                VarValue = args[3].Trim();
                // Only the name "path", in any casing, gets the entry-aware handling in Main.
                IsPathVar = VarName.ToLower()=="path";
                if (string.IsNullOrEmpty(VarName))
                {
                    Console.WriteLine("Cannot set variable with no name");
                    ShowUsage();
                    return false;
                }
                if (string.IsNullOrEmpty(VarValue))
                {
                    // delete is allowed with an empty value because it ignores VarValue.
                    if (VarAction == Action.append || VarAction == Action.add || VarAction == Action.remove)
                    {
                        Console.WriteLine("Cannot add, append or remove empty value");
                        ShowUsage();
                        return false;
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }
            return false;
        }
        private static int Main(string[] args)
        {
            try
            {
                if (!ReadFlags(args))
                {
                    Thread.Sleep(waittime);
                    return -1;
                }
                Console.WriteLine("Var = \"" + VarName + "\"");
                Console.WriteLine("Value = \"" + VarValue + "\"");
                Console.WriteLine("Target = \"" + Target + "\"");
                Console.WriteLine("Action = \"" + VarAction + "\"");
                // The result is null when the variable does not exist at this target. That case is
                // handled apart from an existing empty value.
                var curvalue = Environment.GetEnvironmentVariable(VarName, Target);
                if (null == curvalue)
                {
                    // not found
                    if (VarAction == Action.delete || VarAction == Action.remove)
                    {
                        // no need to delete
                        Console.WriteLine("Variable not found. Taking no action");
                        // exit
                        Thread.Sleep(waittime);
                        return 0;
                    }
                    else if (VarAction == Action.append)
                    {
                        // Appending to a missing variable is the same as setting it, so append
                        // becomes add.
                        VarAction = Action.add;
                        Console.WriteLine("Variable not found. Changing action to " + VarAction + ".");
                    }
                }
                else if (string.IsNullOrEmpty(curvalue) && (VarAction == Action.add || VarAction == Action.append))
                {
                    // exists but empty
                    VarAction = Action.add;
                    // The variable exists but is empty, so add and append both just set the value.
                    Console.WriteLine("Variable empty. Changing action to " + VarAction + ".");
                }
                else if (IsPathVar)
                {
                    // This branch is reached only when PATH already has a non-empty value. Here
                    // add and delete would wipe its other entries, so they become entry-level
                    // append and remove.
                    if (VarAction == Action.add)
                    {
                        VarAction = Action.append;
                        Console.WriteLine("Cannot add PATH variable. Changing action to "+VarAction);
                    }
                    else if (VarAction == Action.delete)
                    {
                        VarAction = Action.remove;
                        Console.WriteLine("Cannot delete PATH variable. Changing action to " + VarAction);
                    }
                }
                // set new value
                string newValue = null;
                switch (VarAction)
                {
                    case Action.add:
                        if (!string.IsNullOrEmpty(curvalue))
                        {
                            Console.WriteLine("Replacing existing value \"" + curvalue + "\" with new value");
                        }
                        newValue = VarValue;
                        break;
                    case Action.delete:
                        // Passing null to SetEnvironmentVariable deletes the variable at the
                        // target.
                        newValue = null;
                        break;
                    case Action.remove:
                        // This is a plain substring match, not a match on whole ';'-separated
                        // entries, and only the first occurrence is removed. Example: removing
                        // "C:\b" from "C:\a;C:\b" leaves "C:\a;", with the separator kept.
                        // PATH alone is matched on whole entries, and the entry goes with its
                        // separator: removing "C:\b" from "C:\b2;C:\b" leaves "C:\b2".
                        var entries = new List<string>(curvalue.Split(';'));
                        // For PATH, the match is on a whole entry. Surrounding semicolons are
                        // stripped from the value first, so ";C:\b;" matches the entry "C:\b".
                        if (IsPathVar ? !entries.Remove(VarValue.Trim(';')) : !curvalue.Contains(VarValue)) {
                            Console.WriteLine("Value not found in content of current setting. Taking no VarAction.");
                            Thread.Sleep(waittime);
                            return 0;
                        }
                        int pos = curvalue.IndexOf(VarValue);
                        newValue = IsPathVar ? string.Join(";", entries) : curvalue.Remove(pos, VarValue.Length);
                        break;
                    case Action.append:
                        if (IsPathVar)
                        {
                            // PATH is never appended to twice with a value it already contains as
                            // a whole entry; the tool exits with 0 and writes nothing.
                            if (new List<string>(curvalue.Split(';')).Contains(VarValue.Trim(';')))
                            {
                                Console.WriteLine("Path already contains this value");
                                Thread.Sleep(waittime);
                                return 0;
                            }
                        }
                        // A separator is added only for a non-empty PATH and only when the value
                        // does not already start with one. For example, PATH "C:\a" plus "C:\b" or
                        // ";C:\b" both give "C:\a;C:\b". Other variables are joined directly, so
                        // "ab" plus "c" gives "abc".
                        newValue = curvalue + (IsPathVar && !string.IsNullOrEmpty(curvalue) && !VarValue.StartsWith(";") ? ";" : "") + VarValue;
                        break;
                }
                Environment.SetEnvironmentVariable(
                    VarName,
                    newValue,
                    Target);
                // The broadcast uses lParam "Environment" so that listening windows reload their
                // environment. Each hung window is skipped after 100 ms, and the return value is
                // ignored.
                SendMessageTimeout(
                    HWND_BROADCAST, 
                    WM_SETTINGCHANGE,
                    IntPtr.Zero, 
                    "Environment",
                    SMTO_ABORTIFHUNG,
                    100, 
                    IntPtr.Zero);
                Console.WriteLine("Complete");
                Thread.Sleep(waittime);
                return 0;
            }
            catch (Exception err)
            {
                // The whole exception is printed here, unlike ReadFlags, which prints only the
                // message. Control then falls through to return -1.
                Console.WriteLine(err);
            }
            Thread.Sleep(waittime);
            return -1;
        }


    }
}
