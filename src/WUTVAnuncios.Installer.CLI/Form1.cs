/*
 * Runs the installation in one window once it is shown. It loads ApiSettings for the current
 * environment, sends Serilog output to a read-only text box and finds the MAC address. It then
 * asks the API about the device, installs it and reports it when it is known, and finally counts
 * down and closes. The service and the close helper write into the same text box.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Serilog;
using WUTVAnuncios.Installer.CLI.Data.Models;
using WUTVAnuncios.Installer.CLI.Helpers;
using WUTVAnuncios.Installer.CLI.Services;

namespace WUTVAnuncios.Installer.CLI
{
    public class Form1 : Form
    {
        private readonly RichTextBox richTextBox1 = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            WordWrap = false, // AppCloseHelper reemplaza la última línea lógica
            BackColor = Color.Black,
            ForeColor = Color.White,
            Font = new Font(FontFamily.GenericMonospace, 10)
        };

        public Form1()
        {
            Text = "WUTV Anuncios - Instalador";
            Size = new Size(1000, 600);
            Controls.Add(richTextBox1);
            // Started from Shown rather than the constructor, so the window is on screen before
            // the first log line appears.
            Shown += async (s, e) => await EjecutarInstalador();
        }

        private async Task EjecutarInstalador()
        {
            var settings = GeneralInfoHelper.GetConfiguration(GeneralInfoHelper.GetEnvironment())
                .GetSection("ApiSettings").Get<ApiSettings>()!;

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Sink(new RichTextBoxSink(richTextBox1))
                .CreateLogger();

            // new Uri throws for an empty or relative BaseUrl, and this line sits outside the try
            // below.
            var service = new DispositivoService(settings, new HttpClient { BaseAddress = new Uri(settings.BaseUrl) });

            try
            {
                var mac = GeneralInfoHelper.GetMacAddress(settings);

                if (mac == null)
                {
                    Log.Error("[X] No se encontró una interfaz de red adecuada para obtener la MAC Address.");
                }
                else
                {
                    Log.Information($"[i] MAC Address: {mac}");

                    Dispositivo? dispositivo = null;
                    try
                    {
                        // Tests show that a 200 gives the device and a 204 gives null: the MAC is
                        // unknown, so nothing is installed or updated. A 500 throws
                        // HttpRequestException.
                        dispositivo = await service.ValidateDevice(mac);
                    }
                    catch (HttpRequestException)
                    {
                        // Sin conexión con la API: se ejecuta la app ya instalada tal como está
                        service.EjecutarTVANUNCIOSAPP("", online: false);
                    }

                    if (dispositivo != null)
                    {
                        await service.DescargarInstalarCertificadoExeAsync(dispositivo.CodigoTecnico, dispositivo, richTextBox1);

                        // Si fallaron todos los intentos de descarga la aplicación ya se cerró
                        if (IsDisposed)
                            return;

                        // Also reached when Instalar is false, in which case tests show the
                        // download sends no request. A 404 here throws, and the outer catch then
                        // leads to the countdown.
                        await service.UpdateDispositivo(mac);
                    }
                }
            }
            catch (Exception)
            {
                // El servicio ya registró el error
            }

            await AppCloseHelper.CloseWithDelayRichText(richTextBox1);
        }
    }
}
