// Stand-in de la API de WUTV Anuncios: solo los endpoints que llama el instalador.
// Guarda los dispositivos y las MAC desconocidas en data/dispositivos.json (se lee y escribe en cada petición)
// y arma para cada descarga un .7z con certificados.zip (certificado nuevo firmado por CN=signage-ca.example)
// y publish.7z (la compilación del stand-in del reproductor, stubs/WUTVAnuncios).
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dataDir = Path.Combine(builder.Environment.ContentRootPath, "data");
var dispositivosPath = Path.Combine(dataDir, "dispositivos.json");
var caPath = Path.Combine(dataDir, "ca.pfx");
var publishDir = builder.Configuration["PublishDir"]
    ?? Path.Combine(builder.Environment.ContentRootPath, "..", "WUTVAnuncios", "bin", "Debug", "net48");
var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
var candado = new object();
Directory.CreateDirectory(dataDir);

// Lee dispositivos.json, aplica el cambio y lo vuelve a escribir
T ConDatos<T>(Func<Datos, T> accion)
{
    lock (candado)
    {
        var datos = File.Exists(dispositivosPath)
            ? JsonSerializer.Deserialize<Datos>(File.ReadAllText(dispositivosPath), jsonOptions)!
            : new Datos();
        var resultado = accion(datos);
        File.WriteAllText(dispositivosPath, JsonSerializer.Serialize(datos, jsonOptions));
        return resultado;
    }
}

bool MismaMac(string? una, string otra) => string.Equals(una, otra, StringComparison.OrdinalIgnoreCase);

Dispositivo? PorMac(Datos datos, string mac) => datos.Dispositivos.FirstOrDefault(d => MismaMac(d.MacAddress, mac));

app.MapPost("/api/Dispositivo/ValidarMacAddress", ([FromBody] string mac) => ConDatos(datos =>
{
    var dispositivo = PorMac(datos, mac);
    if (dispositivo != null)
        return Results.Ok(dispositivo);

    datos.Desconocidos.RemoveAll(d => MismaMac(d.MacAddress, mac));
    datos.Desconocidos.Add(new Desconocido { MacAddress = mac, Fecha = DateTime.Now });
    return Results.NoContent();
}));

app.MapPost("/api/Dispositivo/UpdateDispositivo", ([FromBody] string mac) => ConDatos(datos =>
{
    var dispositivo = PorMac(datos, mac);
    if (dispositivo == null)
        return Results.NotFound();

    dispositivo.Instalar = false;
    dispositivo.FechaUltimaActividad = dispositivo.FechaUltimaSincronizacion = DateTime.Now;
    return Results.Ok();
}));

app.MapPost("/api/Dispositivo/DescargarInstalador", ([FromBody] string codigoTecnico) =>
{
    var dispositivo = ConDatos(datos => datos.Dispositivos.FirstOrDefault(d =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(d.Nombre?.Trim() ?? "")) == codigoTecnico));
    if (dispositivo == null)
        return Results.NotFound();

    var nombre = dispositivo.Nombre!.Trim();
    var temp = Directory.CreateTempSubdirectory("wutv-paquete-").FullName;
    try
    {
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        var certDir = Directory.CreateDirectory(Path.Combine(temp, "certificados")).FullName;
        File.WriteAllBytes(Path.Combine(certDir, nombre + ".pfx"), CrearPfx(nombre, password));
        File.WriteAllText(Path.Combine(certDir, nombre + ".txt"), password);
        ZipFile.CreateFromDirectory(certDir, Path.Combine(temp, "certificados.zip"));

        SieteZip(Path.GetFullPath(publishDir), Path.Combine(temp, "publish.7z"), "*");
        SieteZip(temp, Path.Combine(temp, "paquete.7z"), "certificados.zip", "publish.7z");
        return Results.File(File.ReadAllBytes(Path.Combine(temp, "paquete.7z")), "application/octet-stream", "instalador.7z");
    }
    finally
    {
        Directory.Delete(temp, true);
    }
});

app.Run();

// Certificado del dispositivo (CN=nombre) firmado por la CA; la CA va sin clave privada y después del dispositivo
byte[] CrearPfx(string nombre, string password)
{
    X509Certificate2 ca;
    lock (candado)
    {
        if (!File.Exists(caPath))
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=signage-ca.example", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var nuevaCa = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
            File.WriteAllBytes(caPath, nuevaCa.Export(X509ContentType.Pkcs12));
        }
        ca = X509CertificateLoader.LoadPkcs12FromFile(caPath, null);
    }

    using var key = RSA.Create(2048);
    var request = new CertificateRequest($"CN={nombre}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    using var publico = request.Create(ca, DateTimeOffset.Now.AddDays(-1), ca.NotAfter.AddDays(-1), RandomNumberGenerator.GetBytes(8));
    using var certificado = publico.CopyWithPrivateKey(key);

    // Export escribe la colección en orden inverso: el dispositivo queda primero
    var coleccion = new X509Certificate2Collection { X509CertificateLoader.LoadCertificate(ca.RawData), certificado };
    return coleccion.Export(X509ContentType.Pkcs12, password)!;
}

// Comprime con el comando 7z de p7zip-full
void SieteZip(string carpeta, string archivo, params string[] entradas)
{
    var psi = new ProcessStartInfo("7z") { WorkingDirectory = carpeta, RedirectStandardOutput = true };
    foreach (var argumento in new[] { "a", "-t7z", archivo }.Concat(entradas))
        psi.ArgumentList.Add(argumento);
    using var proceso = Process.Start(psi)!;
    proceso.StandardOutput.ReadToEnd();
    proceso.WaitForExit();
    if (proceso.ExitCode != 0)
        throw new InvalidOperationException($"7z terminó con código {proceso.ExitCode}");
}

class Datos
{
    public List<Dispositivo> Dispositivos { get; set; } = new();
    public List<Desconocido> Desconocidos { get; set; } = new();
}

class Desconocido
{
    public string MacAddress { get; set; } = "";
    public DateTime Fecha { get; set; }
}

class Dispositivo
{
    public int Id { get; set; }
    public string? Nombre { get; set; }
    public string? MacAddress { get; set; }
    public int Configuracion { get; set; } = 1;
    public int IdPlaylistDefault { get; set; }
    public bool Instalar { get; set; }
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime? FechaUltimaSincronizacion { get; set; }
    public DateTime? FechaUltimaActividad { get; set; }
}
