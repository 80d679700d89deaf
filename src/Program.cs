/*
 * Finds the highest-versioned install directory recorded in the local machine registry under a
 * vendor key and writes it to a text file beside the executable. The entry point first checks the
 * native 64-bit view, then the WOW6432Node view. In each view it scans subkeys whose names contain
 * a fixed root prefix, reads the install directory from each subkey's Install child, and keeps the
 * one with the largest numeric version suffix. vLog echoes every step to the console and to a log
 * file. It builds the log path from the program directory stored in Main, so that directory must
 * be set before the first log call.
 */
using System;
using System.Reflection;
using System.IO;
using System.Globalization;
using Microsoft.Win32;

namespace GetInstallPath
{
    class Program
    {
        /// <summary>
        /// Empty until the first vLog call, which fills it in and truncates the log file. Every
        /// later call sees a non-empty value and appends instead.
        /// </summary>
        static string m_strLogPathFile = "";
        static string m_strProgPath = "";
        const string c_strPowerDBRoot = "PowerDB.v";
        const string c_strPowerDBReg = "SOFTWARE\\Priteno Systems, Inc.";
        const string c_strWOWPowerDBReg = "SOFTWARE\\WOW6432Node\\Priteno Systems, Inc.";
        const string c_strInstallRegKey = "Install";
        const string c_strInstallDir = "InstallDir";
        const string c_strOutputFile = "PDBInstallPath.txt";
        const string c_strLogFile = "GetInstallPathLog.txt";
        /// <summary>
        /// Also sets how many times the registry loop runs: index 0 is the native key, index 1 the
        /// WOW6432Node key.
        /// </summary>
        const int c_iNumRegKeys = 2;  // # of possible PowerDB install RegKeys.
        static void Main(string[] args)
        {
            RegistryKey key, subKey;
            string strInstallPath = "";
            string strVersion;
            string strHighestVersion = "";
            string strInstallVersion = "";
            float flVersion;
            float flHighestVer = 0.0F;
            int i, j;
            StreamWriter fOut;

            // Fixed en-US number format, so version suffixes always parse with '.' as the decimal
            // point, whatever the machine's culture.
            NumberFormatInfo NumFormat = new CultureInfo("en-US", false).NumberFormat;

            try
            {
                // Strips the file name after the last backslash, leaving the executable's
                // directory. If no backslash appears past position 0, the full location is kept.
                m_strProgPath = Assembly.GetExecutingAssembly().Location;
                if ( (i = m_strProgPath.LastIndexOf("\\")) > 0 )
                    m_strProgPath = m_strProgPath.Substring(0, i);
                // The first log call, made only after the program path is set, so the log file
                // lands in the executable's directory.
                vLog("Progam path: " + m_strProgPath);

                vLog("Version: " + Assembly.GetExecutingAssembly().GetName().Version);

                key = null;

                // Windows 64-bit has PowerDB registered in two locations:
                //  the native SOFTWARE key and the WOW6432Node key.
                // Check both.
                for (int iRegKey = 0; iRegKey < c_iNumRegKeys; iRegKey++)
                {
                    if (iRegKey == 0)
                    {
                        vLog("Open registry key: " + c_strPowerDBReg);
                        key = Registry.LocalMachine.OpenSubKey(c_strPowerDBReg, false);
                    }
                    else if (iRegKey == 1)
                    {
                        vLog("Open registry key: " + c_strWOWPowerDBReg);
                        key = Registry.LocalMachine.OpenSubKey(c_strWOWPowerDBReg, false);
                    }

                    // OpenSubKey returns null when the key is absent, which sends control to the
                    // failure message in the else branch.
                    if (key != null)
                    {
                        string[] rgstrKeys = key.GetSubKeyNames();

                        if (rgstrKeys.Length == 0)
                        {
                            vLog("Failed to get subkey names, PowerDB not installed.");
                            key.Close();
                            continue;
                        }

                        vLog("Subkeys found:");
                        foreach (string s in rgstrKeys)
                        {
                            vLog("\t" + s);
                        }

                        for (j = 0; j < rgstrKeys.Length; j++)
                        {
                            vLog("Potential subkey: " + rgstrKeys[j]);
                            // Any subkey containing the root prefix anywhere in its name is a
                            // candidate. Other subkeys are logged and skipped.
                            if ((i = rgstrKeys[j].IndexOf(c_strPowerDBRoot)) >= 0)
                            {
                                // Found a potentially valid Installation key.

                                try
                                {
                                    vLog("Potentially valid subkey: " + rgstrKeys[j]);
                                    // Cleared for each candidate so a path read for an earlier
                                    // subkey cannot be credited to this one.
                                    strInstallPath = "";
                                    subKey = key.OpenSubKey(rgstrKeys[j]);

                                    if (subKey != null)
                                    {
                                        // Disposes the version subkey once its Install child has
                                        // been opened from it.
                                        using (RegistryKey versionKey = subKey)
                                            subKey = versionKey.OpenSubKey(c_strInstallRegKey);
                                        if (subKey != null)
                                        {
                                            using (subKey)
                                                strInstallPath = subKey.GetValue(c_strInstallDir).ToString();
                                            vLog("strInstallPath: " + strInstallPath);
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    vLog("Error reading registry: " + exc.Message);
                                    strInstallPath = "";
                                }


                                // Candidates without an install directory are never compared by
                                // version.
                                if (strInstallPath != "")
                                {
                                    // get version number from rgstrKeys[j]
                                    strVersion = rgstrKeys[j].Substring(c_strPowerDBRoot.Length);
                                    // The version is everything after the prefix's length. For a
                                    // name made of the prefix followed by 8.5, strVersion is "8.5"
                                    // and flVersion is 8.5.
                                    vLog("strVersion: " + strVersion);

                                    try
                                    {
                                        flVersion = Convert.ToSingle(strVersion, NumFormat);
                                        // Strict comparison: a later subkey with an equal version
                                        // does not replace the earlier one.
                                        if (flVersion > flHighestVer)
                                        {
                                            // Save the pertinent fields.
                                            strHighestVersion = strVersion;
                                            strInstallVersion = strInstallPath;
                                            flHighestVer = flVersion;
                                            vLog("Highest version: " + flHighestVer.ToString());
                                        }
                                    }
                                    catch
                                    {
                                        // A suffix that does not parse as a number throws here,
                                        // and the candidate is dropped without changing the best
                                        // match.
                                        ;  // Ignore bad subkey names.
                                    }
                                }
                            }
                        }  // for j
                        key.Close();

                        // Stops after the first registry view that yields any valid version, so
                        // the WOW6432Node view is read only when the native view has none.
                        if (flHighestVer > 0.0)
                        {
                            // Found one.
                            break;  // Don't Do it again.
                        }
                    }  // if key != null
                    else
                    {
                        if (iRegKey == 0)
                        {
                            vLog("Failed to open registry key: " + c_strPowerDBReg);
                        }
                        else
                        {
                            vLog("Failed to open registry key: " + c_strWOWPowerDBReg);
                        }
                    }
                }  // for iRegKey
            }  // try
            catch (Exception exc)
            {
                // Any unexpected failure ends the search early. The output is still written below
                // with whatever best match was saved so far, possibly empty strings.
                vLog("system error message: " + exc.Message);
            }

            try
            {
                vLog("Output file and path: " + m_strProgPath + "\\" + c_strOutputFile);
                // Overwrites the output file each run. Line one is the install path and line two
                // the version string. Both lines are empty when nothing was found.
                fOut = new StreamWriter(m_strProgPath + "\\" + c_strOutputFile);
                fOut.WriteLine(strInstallVersion);
                fOut.WriteLine(strHighestVersion);
                fOut.Close();

                vLog("PowerDB install path: " + strInstallVersion);
                vLog("PowerDB version: " + strHighestVersion);
            }
            catch (Exception exc)
            {
                vLog("Failed to write to output file: " + c_strOutputFile);
                vLog("Error: " + exc.Message);
            }
            return;
        }

        static void vLog(string strLog)
        {
            StreamWriter fLog;

            try
            {
                Console.WriteLine(strLog);
                if (m_strLogPathFile == "")
                {
                    m_strLogPathFile = m_strProgPath + "\\" + c_strLogFile;
                    // Opened with append false, so each run starts a fresh log. The StreamWriter
                    // is reopened on every call, meaning each line is flushed to disk before vLog
                    // returns.
                    fLog = new StreamWriter(m_strLogPathFile, false);
                    Console.WriteLine("Log file path: " + m_strLogPathFile);
                }
                else
                    fLog = new StreamWriter(m_strLogPathFile, true);

                // Prefixes the local time in the current culture's default format.
                strLog = strLog.Insert(0, DateTime.Now.ToString() + ":  ");
                fLog.WriteLine(strLog);
                fLog.Close();
                fLog.Dispose();
                return;
            }
            catch
            {
                // Logging failures never propagate to callers. The message still appears on the
                // console, though the first console write above may already have printed it.
                Console.WriteLine("Failed writing to log file: " + strLog);
                return;
            }
        }
    }
}
