/*
 * Resolves one root folder for the agent's data and hands out subfolders under it, creating each
 * folder on request. AppDataDirectory is computed once, when the class is first used. It probes
 * two system-profile roaming paths for an existing log file, and if neither has one it falls back
 * to the running account's ApplicationData folder, which is created and locked down with a
 * three-entry ACL. The GetDynamic* methods all funnel into one private helper that joins the root
 * with a fixed subfolder and an optional extra segment, then creates the result. Replacing the
 * root through SetApplicationDirectory or the setter affects every later call.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IXVEVO.Sda.Common
{
    public static class DirectoryFinder
    {
        /// <summary>
        /// The public setter lets any caller swap the root. If it is set to null, the directory
        /// getters return an empty string instead of a path.
        /// </summary>
        public static string AppDataDirectory { get; set; } = FindAppDataPath();

        /// <summary>
        /// Only SetUpDirectory locks on this object, so folders created through the GetDynamic*
        /// methods are not serialized by it.
        /// </summary>
        private static object _syncRoot = new object();

        private const string ConfigDirectoryPath = "config";
        private const string TracingDirectoryPath = "tracing";
        private const string LogDirectoryPath = "logs";
        private const string InstallerDirectoryPath = "installers";

        private const string DataDirectoryName = "IXVEVO";
        /// <summary>
        /// Because this contains a backslash, Path.Combine nests two folders here on Windows.
        /// </summary>
        private const string ApplicationName = @"HPSmartDeviceAgent\Service";

        /// <summary>
        /// These are the roaming folders of the system profile under the native and 32-bit system
        /// directories. They are probed before any per-user location.
        /// </summary>
        private const string System32AppDataPath = @"c:\Windows\System32\config\systemprofile\AppData\Roaming";
        private const string SysWow64AppDataPath = @"c:\Windows\SysWOW64\config\systemprofile\AppData\Roaming";

        public const string LogFilename = "HPSmartDeviceAgent.log";

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1309:UseOrdinalStringComparison", MessageId = "System.String.Equals(System.String,System.StringComparison)")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)")]
        private static string FindAppDataPath()
        {
            string toReturn;

            // Find the AppData path that is being used by SDA

            // First try SysWow64AppDataPath
            try
            {
                toReturn = Path.Combine(SysWow64AppDataPath, DataDirectoryName, ApplicationName);
                // A candidate counts only if its log file exists; otherwise, or on any failure,
                // the next candidate is tried.
                if (File.Exists(Path.Combine(toReturn, LogFilename)))
                {
                    return toReturn;
                }
            }
            catch (Exception) { }

            // SysWow64AppDataPath didn't work.  Try System32AppDataPath
            try
            {
                toReturn = Path.Combine(System32AppDataPath, DataDirectoryName, ApplicationName);
                if (File.Exists(Path.Combine(toReturn, LogFilename)))
                {
                    return toReturn;
                }
            }
            catch (Exception) { }

            // Next try the ApplicationData folder from .NET
            toReturn = GetApplicationDataDirectory();
            // Unlike the two probes above, this step has no try block, and it ignores whether a
            // log file exists. It returns an empty string if the folder cannot be made.
            return toReturn;
        }

        /// <summary>
        /// This only reassigns the root. Existing folders are not moved, and no ACL setup runs on
        /// the new location.
        /// </summary>
        public static void SetApplicationDirectory(string directory)
        {
            AppDataDirectory = directory;
        }

        public static string GetDynamicConfigDirectory()
        {
            return GetDynamicConfigDirectory(null);
        }

        public static string GetDynamicConfigDirectory(string append)
        {
            return GetApplicationDataDirectory(ConfigDirectoryPath, append);
        }

        public static string GetDynamicLogDirectory(string append)
        {
            return GetApplicationDataDirectory(LogDirectoryPath, append);
        }

        public static string GetDynamicTracingDirectory(string append)
        {
            return GetApplicationDataDirectory(TracingDirectoryPath, append);
        }

        /// <summary>
        /// Example: an install of "x" and an append of "y" under root C:\R give
        /// C:\R\installers\x\y. With a null install, only C:\R\installers\y is used.
        /// </summary>
        public static string GetDynamicInstallersDirectory(string install, string append)
        {
            string dir = InstallerDirectoryPath;

            if (install != null)
            {
                dir = Path.Combine(dir, install);
            }

            return GetApplicationDataDirectory(dir, append);
        }

        public static string GetDynamicInstallersDirectory(string installPath)
        {
            return GetDynamicInstallersDirectory(installPath, null);
        }

        public static string GetDynamicInstallersDirectory()
        {
            return GetDynamicInstallersDirectory(null, null);
        }

        /// <summary>
        /// There are three possible outcomes: a full, existing path; an empty string when the root
        /// is null; or null when the folder still does not exist after creation. Each non-empty
        /// segment is normalized with GetFullPath, so a root of C:\R, a directory of "logs" and an
        /// append of "a\..\b" give C:\R\logs\b.
        /// </summary>
        private static string GetApplicationDataDirectory(string directory, string append)
        {
            string dataDirectory = AppDataDirectory;

            // Only null counts as missing. An empty root makes the segments resolve against the
            // process's current directory through GetFullPath.
            if (dataDirectory == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(directory))
            {
                dataDirectory = Path.GetFullPath(Path.Combine(dataDirectory, directory));
            }

            if (!string.IsNullOrEmpty(append))
            {
                dataDirectory = Path.GetFullPath(Path.Combine(dataDirectory, append));
            }

            // Exceptions thrown by CreateDirectory inside EnsureDirectoryExists are not caught
            // here and reach the caller.
            if (!EnsureDirectoryExists(dataDirectory))
            {
                dataDirectory = null;
            }
            return dataDirectory;
        }

        private static string GetApplicationDataDirectory()
        {
            // If the folder path comes back empty, for example when the account has no profile,
            // CommonProgramFilesX86 is used as the base instead.
            string applicationPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(applicationPath))
            {
                applicationPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
            }

            applicationPath = Path.GetFullPath(Path.Combine(applicationPath, DataDirectoryName, ApplicationName));

            // Permissions are set only when the folder is created here. A folder that already
            // exists keeps whatever ACL it has.
            if (!Directory.Exists(applicationPath))
            {
                SetUpDirectory(applicationPath);
            }

            // The folder is checked again because SetUpDirectory returns nothing and may exit
            // without the folder in place.
            if (Directory.Exists(applicationPath))
            {
                return applicationPath;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Adjust ACLS so that only SYSTEM, Administrators and the user who installed us have any rights to the folder
        /// </summary>
        private static void SetUpDirectory(string path)
        {
            if (_syncRoot == null)
            {
                _syncRoot = new object();
            }

            lock (_syncRoot)
            {
                // A thread that also saw the folder missing finds it present once it gets the
                // lock, and it writes the same ACL again.
                if (EnsureDirectoryExists(path))
                {
                    try
                    {
                        IdentityReference installingUser;
                        // The user recorded is whichever account this process runs as when the
                        // folder is first created.
                        using (WindowsIdentity wid = WindowsIdentity.GetCurrent())
                        {
                            installingUser = wid.User;
                        }
                        
                        // The object starts empty and inherited entries are dropped, so after
                        // SetAccessControl the folder holds only the three allow rules added
                        // below.
                        DirectorySecurity ds = new DirectorySecurity();

                        // Turn off inheritance -- remove ACLs
                        ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

                        // Assign Full control permissions to SYSTEM
                        IdentityReference user = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                        ds.AddAccessRule(FullControlRule(user));

                        // Assign Full control permissions to Administrators
                        user = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                        ds.AddAccessRule(FullControlRule(user));

                        // Assign Full control permissions to current running user
                        ds.AddAccessRule(FullControlRule(installingUser));

                        // Apply the changes to the directory
                        Directory.SetAccessControl(path, ds);
                    }
                    catch (NotImplementedException)
                    {
                        // Expected on a non-Windows system, ignore
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // We don't have rights to change the permissions, so do nothing
                    }
                }
            }
        }

        /// <summary>
        /// The inherit flags make each rule flow to files and subfolders created later, such as
        /// config and logs. PropagationFlags.None applies the rule to the folder itself as well as
        /// its descendants.
        /// </summary>
        private static FileSystemAccessRule FullControlRule(IdentityReference user)
        {
            return new FileSystemAccessRule(
                identity: user,
                fileSystemRights: FileSystemRights.FullControl,
                inheritanceFlags: InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                propagationFlags: PropagationFlags.None,
                type: AccessControlType.Allow);
        }

        /// <summary>
        /// The method returns true if the folder already exists or appears after CreateDirectory.
        /// Failures inside CreateDirectory, such as a null, empty or invalid path or denied access,
        /// surface as exceptions rather than as false.
        /// </summary>
        public static bool EnsureDirectoryExists(string path)
        {
            bool success = false;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                if (Directory.Exists(path))
                {
                    success = true;
                }
            }
            else
            {
                success = true;
            }

            return success;
        }
    }
}
