// Stand-in for the Azure Files share behind FIVE_EXCEPTION_LOG_SAS_URL: a small HTTPS receiver on 127.0.0.1
// that answers the two file calls ExceptionHelper makes (create a file, write a range) and stores what it is
// sent under a local folder. Its certificate is made at start and trusted for this user's .NET processes
// (CurrentUser Root store) until Dispose.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs.AzureFiles;

public sealed class AzureFilesReceiver : IDisposable
{
    private readonly WebApplication _app;
    private readonly X509Certificate2 _certificate;

    /// <summary>Where the received files are stored, by their URL path.</summary>
    public string Folder { get; }

    /// <summary>The directory URL with a query, as FIVE_EXCEPTION_LOG_SAS_URL takes it.</summary>
    public string DirectoryUrl { get; }

    public AzureFilesReceiver(string folder)
    {
        Folder = Directory.CreateDirectory(folder).FullName;
        _certificate = MakeLoopbackCertificate();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(_certificate.RawData));
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(_certificate)));
        _app = builder.Build();
        _app.MapPut("/{**path}", (HttpRequest request, string path) => PutAsync(request, path));
        _app.StartAsync().GetAwaiter().GetResult();
        DirectoryUrl = _app.Urls.First().TrimEnd('/') + "/fivelogs/sessions?sv=local&sig=receiver";
    }

    private async Task<IResult> PutAsync(HttpRequest request, string path)
    {
        string file = Path.Combine(Folder, Uri.UnescapeDataString(path));
        if (request.Query["comp"] == "range")
        {
            // x-ms-range: bytes=start-end; the body holds exactly those bytes.
            if (!File.Exists(file))
                return Results.NotFound();
            string[] range = request.Headers["x-ms-range"].ToString().Replace("bytes=", "").Split('-');
            long start = long.Parse(range[0]), end = long.Parse(range[1]);
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            if (body.Length != end - start + 1)
                return Results.BadRequest();
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Write);
            stream.Position = start;
            body.WriteTo(stream);
            return Results.StatusCode(201);
        }

        if (request.Headers["x-ms-type"] != "file" || !long.TryParse(request.Headers["x-ms-content-length"], out long length))
            return Results.BadRequest();
        // Creating a file replaces any earlier one with zeros of the given length.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            stream.SetLength(length);
        return Results.StatusCode(201);
    }

    private static X509Certificate2 MakeLoopbackCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(X509CertificateLoader.LoadCertificate(_certificate.RawData));
        }
        _certificate.Dispose();
    }
}
