using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

// Call helpers: each method calls the static delegate field that its caller hands it.

internal static class KeyBuilder
{
    public static readonly Func<object, string> clt = o => ((FileSystemInfo)o).FullName;
    public static readonly Func<object, string> cmf = o => ((X509Certificate2)o).Thumbprint;
    public static readonly Func<object, string> cls = o => ((string)o).ToLowerInvariant();
    // The authority and the path of the server's root together name the server.
    public static readonly Func<object, string> cmj = o => ((Uri)o).Authority;
    public static readonly Func<object, string> cmk = o => ((Uri)o).AbsolutePath;

    public static string cml(object value, Func<object, string> f) => f(value);
}

internal static class ExceptionMessages
{
    public static readonly Func<string, string, string> cpe = Path.Combine;
    public static readonly Func<string, string, string> cpd = string.Concat;

    public static string cpf(string first, string second, Func<string, string, string> f) => f(first, second);
}

internal static class CertificateValidator
{
    public static readonly Func<object, bool> cnm = o => ((FileSystemInfo)o).Exists;
    public static readonly Func<object, bool> cnp = o => ((X509Certificate2)o).HasPrivateKey;

    public static bool cnr(object value, Func<object, bool> f) => f(value);
}

internal static class DisposeHelper
{
    public static readonly Action<object> cmt = o => ((DirectoryInfo)o).Create();

    public static void cmy(object value, Action<object> f) => f(value);
}

internal static class StringValidator
{
    public static readonly Func<string, bool> cpk = string.IsNullOrEmpty;
    public static readonly Func<string, bool> cpj = string.IsNullOrWhiteSpace;

    public static bool cpm(string value, Func<string, bool> f) => f(value);
}

internal static class StringMatcher
{
    public static readonly Func<string, string, StringComparison, bool> cmz = string.Equals;

    public static bool cnb(string first, string second, StringComparison comparison, Func<string, string, StringComparison, bool> f) => f(first, second, comparison);
}

internal static class ObjectIdParser
{
    public static readonly Func<string, byte[]> crg = File.ReadAllBytes;
    public static readonly Func<string, byte[]> cre = Convert.FromBase64String;

    public static byte[] crh(string value, Func<string, byte[]> f) => f(value);
}

internal static class PathCombiner
{
    public static readonly Func<FileInfo, string> cuk = f => f.Name;

    public static string cuq(FileInfo file, Func<FileInfo, string> f) => f(file);
}

internal static class UriValidator
{
    public static readonly Func<Uri, Uri, bool> cpg = (a, b) => a == b;

    public static bool cpi(Uri first, Uri second, Func<Uri, Uri, bool> f) => f(first, second);
}

internal static class ErrorReporter
{
    public static readonly Action<string> cog = Console.WriteLine;
    public static readonly Action<string> coh = File.Delete;

    public static void coi(string value, Action<string> f) => f(value);
}

internal static class gk
{
    public static readonly Func<string, string, string, string> com = string.Concat;

    public static string con(string first, string second, string third, Func<string, string, string, string> f) => f(first, second, third);
}

internal static class jy
{
    public static readonly Func<X509Certificate2, RSA> cxf = c => c.GetRSAPrivateKey();

    public static RSA cxg(X509Certificate2 certificate, Func<X509Certificate2, RSA> f) => f(certificate);
}

internal static class me
{
    public static readonly Action<string, byte[]> dcc = File.WriteAllBytes;

    public static void dcd(string path, byte[] bytes, Action<string, byte[]> f) => f(path, bytes);
}

internal static class md
{
    public static readonly Func<object, X509ContentType, byte[]> dca = (c, t) => ((X509Certificate2)c).Export(t);

    public static byte[] dcb(object certificate, X509ContentType contentType, Func<object, X509ContentType, byte[]> f) => f(certificate, contentType);
}

internal static class fx
{
    public static readonly Func<string, string, bool> cmn = (a, b) => a != b;
    public static readonly Func<string, string, bool> cmm = (a, b) => a == b;

    public static bool cmo(string first, string second, Func<string, string, bool> f) => f(first, second);
}

internal static class hn
{
    public static readonly Func<byte[], string> crc = Convert.ToBase64String;

    public static string crd(byte[] bytes, Func<byte[], string> f) => f(bytes);
}

internal static class it
{
    public static readonly Func<object, object> cua = o => ((FileInfo)o).Directory;
    // The shared legacy file lives in the settings folder itself, beside the per-server files.
    public static readonly Func<object, object> cub = o => o;

    public static object cud(object value, Func<object, object> f) => f(value);
}
