/*
 * Pairs a file name with its raw bytes; both start empty.
 */
namespace BrireLor.Models;

public class ApiFileResult
{
    public string FileName { get; set; } = string.Empty;
    public byte[] Bytes { get; set; } = [];
}
