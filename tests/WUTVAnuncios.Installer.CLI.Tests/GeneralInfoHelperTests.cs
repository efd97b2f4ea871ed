/*
 * Checks that the delivered appsettings fills every ApiSettings member the code reads. Also checks
 * that GetMacAddress picks an interface, or returns null when the blacklist excludes them all.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using WUTVAnuncios.Installer.CLI.Helpers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Log.Logger y los almacenes de certificados son compartidos

namespace WUTVAnuncios.Installer.CLI.Tests
{
    public class GeneralInfoHelperTests
    {
        [Fact]
        public void AppsettingsEntregadoLlenaCadaMiembroQueLeeElCodigo()
        {
            var settings = GeneralInfoHelper.GetConfiguration(GeneralInfoHelper.GetEnvironment())
                .GetSection("ApiSettings").Get<ApiSettings>()!;

            // BaseUrl must be absolute because Form1 passes it to new Uri.
            Assert.True(Uri.IsWellFormedUriString(settings.BaseUrl, UriKind.Absolute));
            Assert.NotEmpty(settings.MacBlacklist!);
            Assert.True(settings.Reintentos > 0);
            Assert.True(settings.TiempoDeEspera > 0);
            Assert.True(Path.IsPathRooted(settings.OutDir.Path));
            Assert.StartsWith("/api/", settings.Endpoints.Descargar);
        }

        [Fact]
        public void MacAddressDeUnaInterfazActivaYNingunaSiLaListaNegraLasExcluyeTodas()
        {
            // Needs an active network interface on the test machine; the address must be
            // upper-case hex pairs joined by colons, six pairs in all.
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", GeneralInfoHelper.GetMacAddress(new ApiSettings()));

            // "" aparece en toda descripción
            Assert.Null(GeneralInfoHelper.GetMacAddress(new ApiSettings { MacBlacklist = new[] { "" } }));
        }
    }
}
