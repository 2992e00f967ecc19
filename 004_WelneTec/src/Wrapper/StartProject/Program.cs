using Microsoft.CobaltCore;
using ErrorHandling_Share;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using Microsoft.Win32;

public static class CobaltStatistics
    {
        #region Properties

        public static double ReadBlobTime { get; set; }
        public static Int64 ReadsCount { get; set; }
        public static double BlobParseTime { get; set; }

        #endregion
    }

namespace WelneTec
{
    public class Program
    {
       
        [STAThread]
        [DebuggerNonUserCode]

        public static int startSharePoint()
        {

            return 0;
        }

        public static void Main(string[] args)
        {
            try
            {
                SQLServercheck();
            }
            catch (Exception exceptionObj)
            {
                Program pgmObj = new Program();
                pgmObj.ShowErrorMessage(exceptionObj.Message);
                ErrorHandling_Share.Logger.Error("<Sytemex Explorer for SharePoint> :: Program couldn't run. Exception occurred :: " + exceptionObj);
            }
        }

        private void ShowErrorMessage(String strMessageText)
        {

        }

        public static void SQLServercheck()
        {
            
                

            
        }

        public static int managementstudiochk()
        {
            Logger.Info("Inside managementstudiocheck() function");
            int man_stu_ext = 0;
            Logger.Info("Going to check if management studio exists at the default locations for SQL versions 2012-2017");
            if ((System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server Management Studio 18\Common7\IDE\Ssms.exe")) || (System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server\130\Tools\Binn\ManagementStudio\Ssms.exe")) || (System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server\120\Tools\Binn\ManagementStudio\Ssms.exe")) || (System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server\110\Tools\Binn\ManagementStudio\Ssms.exe")) || (System.IO.File.Exists(@"C:\Program Files (x86)\Microsoft SQL Server\100\Tools\Binn\VSShell\Common7\IDE\Ssms.exe")))
                man_stu_ext = 1;
            else
            {
                Logger.Info("Management studio was not found in the default location for SQL servers 2012-2017. Going to check registry");
                var hklmRegistryKey = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey regkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, hklmRegistryKey))
                {
                    string common_path = @"Software\Microsoft\SQL Server Management Studio\";
                    string reg_path = "";
                    string ssms_path = "";
                    RegistryKey regkey1 = regkey.OpenSubKey(common_path);
                    if (regkey1 != null)
                    {
                        reg_path = common_path + @"11.0_config";
                        Logger.Info("Checking for management studio installation location in SQL 2012 registry path");
                        RegistryKey regkey2 = regkey.OpenSubKey(reg_path);
                        if (regkey2 != null)
                            ssms_path = (string)regkey2.GetValue("InstallDir");

                        if (File.Exists(ssms_path + @"\ssms.exe"))
                        {
                            man_stu_ext = 1;
                            Logger.Info("Management studio has been found");
                        }
                        else
                        {
                            Logger.Info("Management studio not found.");

                            reg_path = common_path + @"12.0_config";
                            regkey2 = regkey.OpenSubKey(reg_path);
                            Logger.Info("Checking for management studio in SQL 2014 registry path");
                            if (regkey2 != null)
                                ssms_path = (string)regkey2.GetValue("InstallDir");


                            if (File.Exists(ssms_path + @"\ssms.exe"))
                            {
                                man_stu_ext = 1;
                                Logger.Info("Management studio was found.");
                            }
                            else
                            {
                                Logger.Info("Management studio was not found.");

                                reg_path = common_path + @"13.0_config";
                                regkey2 = regkey.OpenSubKey(reg_path);
                                Logger.Info("Checking for management studio in SQL 2016 registry path.");
                                if (regkey2 != null)
                                    ssms_path = (string)regkey2.GetValue("InstallDir");

                                if (File.Exists(ssms_path + @"\ssms.exe"))
                                {
                                    man_stu_ext = 1;
                                    Logger.Info("Management studio was found");
                                }
                                else
                                {
                                    Logger.Info("Management studio was not found");

                                    reg_path = common_path + @"14.0_config";
                                    regkey2 = regkey.OpenSubKey(reg_path);
                                    Logger.Info("Going to check management studio in SQL 2017 registry path");
                                    if (regkey2 != null)
                                        ssms_path = (string)regkey2.GetValue("InstallDir");

                                    if (File.Exists(ssms_path + @"\ssms.exe"))
                                    {
                                        man_stu_ext = 2;
                                        Logger.Info("Management studio was found");
                                    }

                                }

                            }

                        }

                    }
                }
            }
            Logger.Info("Value of variable man_stu_ext = " + man_stu_ext);
            return man_stu_ext;
        }
    }

}
