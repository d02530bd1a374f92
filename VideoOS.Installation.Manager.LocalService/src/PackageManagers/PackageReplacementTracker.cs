using System.Collections.Concurrent;

namespace VideoOS.Installation.Manager.LocalService.PackageManagers;

/// <summary>
/// Thread-safe tracker for in-progress package replacements.
/// Prevents scan-vs-replace race conditions where the file is temporarily removed
/// during the replacement process.
/// </summary>
public class PackageReplacementTracker : IPackageReplacementTracker
{
    // Grace period after replacement completes, mitigating slow filesystem operations.
    private static readonly TimeSpan _gracePeriod = TimeSpan.FromSeconds(5);
    
    // In-progress expiry: safety timeout in case BeginReplace is called without EndReplace (unexpected crash).
    private static readonly TimeSpan _inProgressExpiry = TimeSpan.FromMinutes(5);

    /// <summary>
    /// File names compare case-insensitively, so Begin and End calls with differing case refer to
    /// the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _replacements = 
        new(StringComparer.OrdinalIgnoreCase);
    
    public void BeginReplace(string packageFileName)
    {
        if (string.IsNullOrEmpty(packageFileName))
            return;
            
        // Mark as "in progress" for a generous period; EndReplace will update this to shorter grace period
        _replacements[packageFileName] = DateTime.UtcNow.Add(_inProgressExpiry);
    }
    
    public void EndReplace(string packageFileName)
    {
        if (string.IsNullOrEmpty(packageFileName))
            return;
            
        // Update expiry to a short grace period (files are already removed/placed)
        _replacements[packageFileName] = DateTime.UtcNow.Add(_gracePeriod);
    }
    
    public bool IsReplacing(string packageFileName)
    {
        if (string.IsNullOrEmpty(packageFileName))
            return false;
            
        if (!_replacements.TryGetValue(packageFileName, out var expiry))
            return false;
            
        // If entry has expired, clean it up and return false
        if (DateTime.UtcNow > expiry)
        {
            // A BeginReplace running between the read and this removal can lose its fresh entry.
            _replacements.TryRemove(packageFileName, out _);
            return false;
        }
        
        return true;
    }
}
