/*
 * Local stand-in code for tests and local runs, shared by the stand-ins in stubs/: finding and loading the
 * HTTPS server certificate that stubs/cert.sh makes.
 */
using System.Security.Cryptography.X509Certificates;

namespace Selvedex.Stubs;

public static class Certificates
{
    /// <summary>stubs/certs/server.pfx (or certs/server.pfx) in the current or program folder or one above them, else null.</summary>
    public static string? FindCert()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                foreach (var rel in new[] { "stubs/certs/server.pfx", "certs/server.pfx" })
                    if (File.Exists(Path.Combine(dir.FullName, rel)))
                        return Path.Combine(dir.FullName, rel);
        return null;
    }

    /// <summary>
    /// Makes <paramref name="path"/>, else the file <see cref="FindCert"/> finds, the certificate of every https address
    /// of the host; returns its path. Throws when there is no such file.
    /// </summary>
    public static string Use(WebApplicationBuilder builder, string? path, string? password)
    {
        path ??= FindCert();
        if (path is null || !File.Exists(path))
            throw new FileNotFoundException("server certificate not found: run stubs/cert.sh or pass --cert <file.pfx>", path);
        LoadInto(builder, path, password);
        return path;
    }

    /// <summary>Loads the PKCS#12 file and makes it the certificate of every https address of the host.</summary>
    public static void LoadInto(WebApplicationBuilder builder, string path, string? password)
    {
        var cert = X509CertificateLoader.LoadPkcs12FromFile(path, password ?? "");
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
    }
}
