/*
 * Test helpers that send DispositivoService's HTTP traffic through ApiFalsa and give each test its
 * own output folder. They build the certificate folder and nested .7z package with openssl and 7z,
 * and find or remove the installed certificates. Both programs must be on PATH; a non-zero exit
 * fails the calling test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using WUTVAnuncios.Installer.CLI.Services;
using Xunit;

namespace WUTVAnuncios.Installer.CLI.Tests
{
    // Respuestas de la API hechas dentro de la prueba; guarda cada petición como "ruta cuerpo"
    public class ApiFalsa : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _responder;

        public ApiFalsa(Func<HttpRequestMessage, HttpResponseMessage> responder)
        {
            _responder = responder;
        }

        public List<string> Peticiones { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request is recorded before the responder runs. Attempts whose responder throws
            // therefore still count, which the retry test relies on to see exactly two requests.
            Peticiones.Add($"{request.RequestUri.AbsolutePath} {await request.Content.ReadAsStringAsync()}");
            return _responder(request);
        }
    }

    public static class Ayudantes
    {
        /// <summary>
        /// Only builds a unique path; the folder is not created, which lets tests check whether the
        /// service made it.
        /// </summary>
        public static string CarpetaTemporal() =>
            Path.Combine(Path.GetTempPath(), "wutv-pruebas-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// BaseUrl stays empty because Servicio sets the client's base address; TiempoDeEspera and
        /// MacBlacklist keep their defaults, 0 and null.
        /// </summary>
        public static ApiSettings Settings(int reintentos = 1) => new ApiSettings
        {
            Reintentos = reintentos,
            OutDir = { Path = CarpetaTemporal() },
            Endpoints = { Descargar = "/api/Dispositivo/DescargarInstalador" }
        };

        public static DispositivoService Servicio(ApiSettings settings, ApiFalsa? api = null) =>
            new DispositivoService(settings, new HttpClient((HttpMessageHandler?)api ?? new HttpClientHandler())
            {
                BaseAddress = new Uri("http://localhost:5080")
            });

        // carpeta/certificados/{nombre}.pfx (dispositivo y CN=signage-ca.example) y {nombre}.txt con su contraseña
        public static void CrearCertificados(string carpeta, string nombre)
        {
            Directory.CreateDirectory(Path.Combine(carpeta, "certificados"));
            // Files are written in carpeta: a self-signed CA valid for two days, then a device key
            // and request, signed by that CA for one day.
            Comando(carpeta, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 2 -subj /CN=signage-ca.example");
            Comando(carpeta, "openssl", $"req -newkey rsa:2048 -nodes -keyout hoja.key -out hoja.csr -subj \"/CN={nombre}\"");
            Comando(carpeta, "openssl", "x509 -req -in hoja.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out hoja.crt -days 1");
            // The .pfx holds the device key and certificate plus the CA, protected by the password
            // clave, which the .txt repeats followed by a newline.
            Comando(carpeta, "openssl", $"pkcs12 -export -legacy -inkey hoja.key -in hoja.crt -certfile ca.crt -passout pass:clave -out \"certificados/{nombre}.pfx\"");
            File.WriteAllText(Path.Combine(carpeta, "certificados", nombre + ".txt"), "clave\n");
        }

        // El .7z que entrega la API: certificados.zip y publish.7z (con leeme.txt)
        public static byte[] CrearPaquete(string carpeta, string nombre)
        {
            CrearCertificados(carpeta, nombre);
            // Entries sit at the root of each archive: CreateFromDirectory leaves out the
            // certificados folder name, and 7z runs inside publish, so leeme.txt has no folder
            // prefix.
            ZipFile.CreateFromDirectory(Path.Combine(carpeta, "certificados"), Path.Combine(carpeta, "certificados.zip"));
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(carpeta, "publish")).FullName, "leeme.txt"), "reproductor");
            Comando(Path.Combine(carpeta, "publish"), "7z", "a ../publish.7z leeme.txt");
            Comando(carpeta, "7z", "a paquete.7z certificados.zip publish.7z");
            return File.ReadAllBytes(Path.Combine(carpeta, "paquete.7z"));
        }

        public static X509Certificate2Collection CertificadosInstalados(string nombre)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // validOnly false also returns certificates whose chain or dates do not validate, so
            // duplicates are counted too.
            return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + nombre, false);
        }

        // Quita el certificado del dispositivo y la CA de la prueba que instaló InstalarCertificado
        public static void QuitarCertificados(string carpeta, string nombre)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(CertificadosInstalados(nombre));
            }

            using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                root.Open(OpenFlags.ReadWrite);
                var ca = new X509Certificate2(Path.Combine(carpeta, "ca.crt"));
                // Matching the thumbprint of this folder's ca.crt removes only this test's CA, not
                // other CAs with the same CN.
                root.RemoveRange(root.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false));
            }
        }

        private static void Comando(string carpeta, string programa, string argumentos)
        {
            var psi = new ProcessStartInfo(programa, argumentos)
            {
                WorkingDirectory = carpeta,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var proceso = Process.Start(psi)!;
            // Standard output is read asynchronously while standard error is read to the end, so
            // neither pipe can fill up and block the process before WaitForExit.
            var salida = proceso.StandardOutput.ReadToEndAsync();
            var errores = proceso.StandardError.ReadToEnd();
            proceso.WaitForExit();
            Assert.True(proceso.ExitCode == 0, $"{programa} {argumentos}: {salida.Result}{errores}");
        }
    }
}
