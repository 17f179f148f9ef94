/*
 * Directory helpers for three jobs: clearing attributes across a tree, creating a path
 * parent-first, and creating a directory that is then opened to full control for the world SID and
 * stripped of ReadOnly flags. TryCreateDirectoryWithFullAccess runs creation, then the access-rule
 * update, then attribute cleanup, in that order. It logs any failure instead of throwing. The
 * access-control calls use Windows ACL types.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace TerminalService.Sdk.Extensions;

public static class DirectoryHelper
{
    /// <summary>
    /// Works depth-first. It clears this directory and its direct files, then recurses into each
    /// subdirectory, so every nested file ends up with FileAttributes.Normal.
    /// </summary>
    public static void ClearReadOnlyDeep(DirectoryInfo parentDirectory)
    {
        ClearReadOnly(parentDirectory);
        parentDirectory.GetDirectories().ToList().ForEach(ClearReadOnlyDeep);
    }
    
    private static void ClearReadOnly(DirectoryInfo parentDirectory)
    {
        // Assigning Normal drops every other attribute as well, such as Hidden or Archive, not
        // only ReadOnly. RemoveAttribute below clears just the one flag.
        parentDirectory.Attributes = FileAttributes.Normal;
        parentDirectory.GetFiles().ToList().ForEach(i => i.Attributes = FileAttributes.Normal);
    }

    /// <summary>
    /// Creates ancestors first by recursing on Path.GetDirectoryName until it reaches an existing
    /// directory or a root, whose parent name is null. Example: for C:\a\b with only C:\ present,
    /// it recurses to C:\a and then C:\. C:\ exists, so it returns, and then C:\a and C:\a\b are
    /// created in that order.
    /// </summary>
    public static void CreateDirectoryRecursively(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("Path cannot be null or empty.", nameof(path));
        }

        // Проверим, существует ли директория
        if (Directory.Exists(path))
        {
            return; // Если директория уже существует, выходим из метода
        }

        // Получим родительскую директорию
        string parentDirectory = Path.GetDirectoryName(path);

        // Если у родительской директории есть путь, создадим ее рекурсивно
        if (!string.IsNullOrEmpty(parentDirectory))
        {
            CreateDirectoryRecursively(parentDirectory);
        }

        // Создадим директорию, если она еще не существует
        Directory.CreateDirectory(path);
    }
    
    public static void TryCreateDirectoryWithFullAccess(string directoryPath, ILogger logger)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
            {
                // Создаем директорию, если она не существует
                Directory.CreateDirectory(directoryPath);
            }

            // The access-rule update comes before attribute cleanup. If it throws, the attributes
            // are left as they were and only the log entry remains.
            SetFullAccessRights(directoryPath);
            RemoveReadOnlyAttribute(directoryPath);
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed, so the caller cannot tell whether the directory
            // exists or has the new rights.
            logger.Error(e, e.Message);
        }
    }
    
    /// <summary>
    /// Adds an inheritable FullControl allow rule for the world SID. It skips this when an allow
    /// rule with FullControl for an account named "Everyone" is already present; inherited rules
    /// count too.
    /// </summary>
    private static void SetFullAccessRights(string directoryPath)
    {
        DirectorySecurity directorySecurity = Directory.GetAccessControl(directoryPath);
        bool everyoneHasFullAccess = false;

        // Rules are translated to NTAccount names, which is why the match compares the identity
        // string rather than a SID.
        foreach (FileSystemAccessRule rule in directorySecurity.GetAccessRules(true, true, typeof(NTAccount)))
        {
            if (rule.AccessControlType == AccessControlType.Allow &&
                rule.FileSystemRights.HasFlag(FileSystemRights.FullControl) &&
                rule.IdentityReference.Value == "Everyone")
            {
                everyoneHasFullAccess = true;
                break;
            }
        }

        if (!everyoneHasFullAccess)
        {
            var identity = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // ContainerInherit | ObjectInherit makes the rule apply to the subfolders and files
            // under this directory.
            FileSystemAccessRule accessRule = new FileSystemAccessRule(
                identity,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            directorySecurity.AddAccessRule(accessRule);
            // The added rule takes effect only once the modified security object is written back
            // to the directory.
            Directory.SetAccessControl(directoryPath, directorySecurity);
        }
    }
    
    /// <summary>
    /// Clears ReadOnly on the root and on every file and folder below it. Unlike ClearReadOnly,
    /// this keeps their other attributes.
    /// </summary>
    private static void RemoveReadOnlyAttribute(string directoryPath)
    {
        DirectoryInfo rootDirInfo = new DirectoryInfo(directoryPath);

        // Снятие атрибута ReadOnly для корневой директории
        RemoveAttribute(rootDirInfo);

        // Снятие атрибута ReadOnly для всех подпапок и файлов рекурсивно
        foreach (var file in rootDirInfo.GetFiles("*", SearchOption.AllDirectories))
        {
            RemoveAttribute(file);
        }

        foreach (var folder in rootDirInfo.GetDirectories("*", SearchOption.AllDirectories))
        {
            RemoveAttribute(folder);
        }
    }
    
    private static void RemoveAttribute(FileSystemInfo fileSystemInfo)
    {
        if ((fileSystemInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
            // Снимаем атрибут ReadOnly, сохраняя остальные атрибуты без изменений
            fileSystemInfo.Attributes &= ~FileAttributes.ReadOnly;
        }
    }
}
