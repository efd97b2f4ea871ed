/*
 * Drives DispositivoService's download, certificate and launch steps against real folders and the
 * current user's certificate store, with ApiFalsa answering for the API. Each test that installs a
 * certificate removes it in finally, so a failed assertion does not leave it behind for the next
 * test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Serilog;
using WUTVAnuncios.Installer.CLI.Data.Models;
using WUTVAnuncios.Installer.CLI.Helpers;
using Xunit;
using static WUTVAnuncios.Installer.CLI.Tests.Ayudantes;

namespace WUTVAnuncios.Installer.CLI.Tests
{
    public class InstalacionTests : IDisposable
    {
        // El RichTextBox de una prueba no debe recibir el log de las siguientes
        public void Dispose() => Log.CloseAndFlush();

        private const string Nombre = "Prueba Instalador";

        private static JObject LeerSettings(ApiSettings settings) =>
            JObject.Parse(File.ReadAllText(Path.Combine(settings.OutDir.Path, "settings.json")));

        [Fact]
        public async Task DescargaExtraePublishInstalaCertificadoYEscribeSettings()
        {
            var carpeta = CarpetaTemporal();
            var paquete = CrearPaquete(carpeta, Nombre);
            var settings = Settings();
            var dispositivo = new Dispositivo { Nombre = Nombre, Instalar = true };
            var api = new ApiFalsa(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(paquete) });

            try
            {
                // Passing null for the text box is enough on the successful path.
                await Servicio(settings, api).DescargarInstalarCertificadoExeAsync(dispositivo.CodigoTecnico, dispositivo, null);

                Assert.Equal($"/api/Dispositivo/DescargarInstalador \"{dispositivo.CodigoTecnico}\"", Assert.Single(api.Peticiones));
                // leeme.txt, which comes from inside publish.7z, must land at the root of OutDir,
                // and settings.json must carry the device name.
                Assert.Equal("reproductor", File.ReadAllText(Path.Combine(settings.OutDir.Path, "leeme.txt")));
                Assert.Equal(Nombre, (string?)LeerSettings(settings)["NOMBRE_DISPOSITIVO"]);
                // Exactly one certificate with this CN must be in the current user's personal
                // store.
                Assert.Single(CertificadosInstalados(Nombre));
            }
            finally
            {
                QuitarCertificados(carpeta, Nombre);
            }
        }

        [Fact]
        public async Task YaInstaladoNoDescargaYSiFallanTodosLosIntentosNoExtraeNadaYCierra()
        {
            var instalado = new Dispositivo { Nombre = Nombre, Instalar = false };
            var api = new ApiFalsa(_ => new HttpResponseMessage(HttpStatusCode.OK));
            var instaladoSettings = Settings();
            Directory.CreateDirectory(instaladoSettings.OutDir.Path);
            await Servicio(instaladoSettings, api).DescargarInstalarCertificadoExeAsync(instalado.CodigoTecnico, instalado, null);
            // With Instalar false, the service returns without sending any request.
            Assert.Empty(api.Peticiones);

            var settings = Settings(reintentos: 2);
            var dispositivo = new Dispositivo { Nombre = Nombre, Instalar = true };
            var caida = new ApiFalsa(_ => throw new HttpRequestException("API caída"));
            var box = new RichTextBox { WordWrap = false };
            SynchronizationContext.SetSynchronizationContext(null); // la cuenta atrás no tiene bucle de mensajes
            await Servicio(settings, caida).DescargarInstalarCertificadoExeAsync(dispositivo.CodigoTecnico, dispositivo, box);
            // Reintentos 2 means two attempts in total, both recorded by ApiFalsa. The service
            // then writes its closing countdown into the box and never creates OutDir.
            Assert.Equal(2, caida.Peticiones.Count);
            Assert.EndsWith("Cerrando ahora.", box.Text);
            Assert.False(Directory.Exists(settings.OutDir.Path));
        }

        [Fact]
        public void InstalarCertificadoDosVecesDejaUnoYSinContrasenaFalla()
        {
            var carpeta = CarpetaTemporal();
            CrearCertificados(carpeta, Nombre);
            var servicio = Servicio(Settings());

            try
            {
                servicio.InstalarCertificado(carpeta, Nombre);
                servicio.InstalarCertificado(carpeta, Nombre);
                // Installing the same .pfx twice must leave a single certificate, not a duplicate.
                Assert.Single(CertificadosInstalados(Nombre));

                File.Delete(Path.Combine(carpeta, "certificados", Nombre + ".txt"));
                // Without the .txt password file, the install must throw FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => servicio.InstalarCertificado(carpeta, Nombre));
            }
            finally
            {
                QuitarCertificados(carpeta, Nombre);
            }
        }

        [Fact]
        public void EjecutarAppCambiaSettingsSoloSiCambiaElNombreYAvisaSiFaltaElExe()
        {
            var settings = Settings();
            Directory.CreateDirectory(settings.OutDir.Path);
            // VOLUMEN is an extra key that must survive the rewrite of settings.json.
            File.WriteAllText(Path.Combine(settings.OutDir.Path, "settings.json"), "{\"NOMBRE_DISPOSITIVO\":\"Viejo\",\"VOLUMEN\":5}");
            var box = new RichTextBox();
            // The default minimum level is Information, so the warning checked at the end reaches
            // the box.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(new RichTextBoxSink(box)).CreateLogger();
            var servicio = Servicio(settings);

            // Offline, the stored name stays Viejo even though a different one is passed.
            servicio.EjecutarTVANUNCIOSAPP("Nuevo", online: false);
            Assert.Equal("Viejo", (string?)LeerSettings(settings)["NOMBRE_DISPOSITIVO"]);

            servicio.EjecutarTVANUNCIOSAPP("Nuevo");
            // NUEVO differs only in case and leaves Nuevo in place, so the name comparison ignores
            // case.
            servicio.EjecutarTVANUNCIOSAPP("NUEVO");
            var actualizado = LeerSettings(settings);
            Assert.Equal("Nuevo", (string?)actualizado["NOMBRE_DISPOSITIVO"]);
            Assert.Equal(5, (int)actualizado["VOLUMEN"]!);

            // OutDir holds no WUTVAnuncios.exe, so each launch attempt logs this warning.
            Assert.Contains("[WRN] [X] No se encontró la aplicación 'WUTVAnuncios.exe'", box.Text);
        }
    }
}
