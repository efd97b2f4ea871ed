/*
 * Checks how DispositivoService maps API status codes for its two device calls. ApiFalsa answers
 * each request and records its path and body.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using WUTVAnuncios.Installer.CLI.Data.Enums;
using Xunit;
using static WUTVAnuncios.Installer.CLI.Tests.Ayudantes;

namespace WUTVAnuncios.Installer.CLI.Tests
{
    public class ApiTests
    {
        private const string Mac = "00:11:22:33:44:55";

        [Fact]
        public async Task ValidateDeviceLeeElDispositivoYDistingueDesconocidoYError()
        {
            var api = new ApiFalsa(_ => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"id\":7,\"nombre\":\"Pantalla Lobby\",\"instalar\":true,\"configuracion\":2}")
            });

            var dispositivo = await Servicio(Settings(), api).ValidateDevice(Mac);

            // The body is the MAC as a JSON string, quotes included, posted to the validation
            // path.
            Assert.Equal($"/api/Dispositivo/ValidarMacAddress \"{Mac}\"", Assert.Single(api.Peticiones));
            Assert.Equal("Pantalla Lobby", dispositivo!.Nombre);
            Assert.True(dispositivo.Instalar);
            // The JSON uses lower-case names and a number for configuracion; the test expects 2 to
            // read as VERTICAL.
            Assert.Equal(ConfiguracionDispositivoEnum.VERTICAL, dispositivo.Configuracion);

            var desconocido = new ApiFalsa(_ => new HttpResponseMessage(HttpStatusCode.NoContent));
            Assert.Null(await Servicio(Settings(), desconocido).ValidateDevice(Mac));

            var error = new ApiFalsa(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError));
            // Only 204 means an unknown device; a 500 must throw, which Form1 treats as having no
            // connection.
            await Assert.ThrowsAsync<HttpRequestException>(() => Servicio(Settings(), error).ValidateDevice(Mac));
        }

        [Fact]
        public async Task UpdateDispositivoInformaLaMacYFallaSiLaApiResponde404()
        {
            var api = new ApiFalsa(_ => new HttpResponseMessage(HttpStatusCode.OK));
            await Servicio(Settings(), api).UpdateDispositivo(Mac);
            Assert.Equal($"/api/Dispositivo/UpdateDispositivo \"{Mac}\"", Assert.Single(api.Peticiones));

            var error = new ApiFalsa(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
            // A 404 for an unregistered MAC surfaces as HttpRequestException rather than being
            // ignored.
            await Assert.ThrowsAsync<HttpRequestException>(() => Servicio(Settings(), error).UpdateDispositivo(Mac));
        }
    }
}
