/*
 * Selects a file hash algorithm: SHA-256, SHA-1 or MD5.
 */
namespace StartupMonitor.UI.Services;

public enum FileHashKind { Sha256, Sha1, Md5 }
