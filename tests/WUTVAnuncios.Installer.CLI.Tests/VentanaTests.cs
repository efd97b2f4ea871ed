/*
 * Checks that RichTextBoxSink writes each event as its own coloured line, and that the close
 * countdown rewrites only the last line of the box.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Serilog;
using WUTVAnuncios.Installer.CLI.Helpers;
using Xunit;

namespace WUTVAnuncios.Installer.CLI.Tests
{
    public class VentanaTests : IDisposable
    {
        // El RichTextBox de una prueba no debe recibir el log de las siguientes
        public void Dispose() => Log.CloseAndFlush();

        [Fact]
        public void RichTextBoxSinkAgregaElEventoFormateadoConElColorDeSuNivel()
        {
            var box = new RichTextBox();
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new RichTextBoxSink(box)).CreateLogger();

            Log.Debug("[i] Paso {Numero}", 1);
            Log.Warning("[X] Aviso");

            // Each line is a time of two, two and three digits, the three-letter level, then the
            // rendered message, so {Numero} becomes 1.
            Assert.Matches(@"^\d\d:\d\d:\d{3} \[DBG\] \[i\] Paso 1\r?\n\d\d:\d\d:\d{3} \[WRN\] \[X\] Aviso\r?\n$", box.Text);
            box.Select(box.Text.IndexOf("Paso"), 4);
            Assert.Equal(Color.LightGray.ToArgb(), box.SelectionColor.ToArgb());
            box.Select(box.Text.IndexOf("Aviso"), 5);
            Assert.Equal(Color.Orange.ToArgb(), box.SelectionColor.ToArgb());
        }

        [Fact]
        public void CloseWithDelayRichTextCuentaEnLaUltimaLinea()
        {
            var box = new RichTextBox { WordWrap = false };
            box.AppendText("Instalado\n");

            // Sin bucle de mensajes en la prueba: las continuaciones van al pool de hilos
            SynchronizationContext.SetSynchronizationContext(null);
            AppCloseHelper.CloseWithDelayRichText(box).Wait();

            // The countdown replaces the last line in place at each step, so only its final text
            // remains after Instalado.
            Assert.Equal(new[] { "Instalado", "Cerrando ahora." }, box.Lines);
        }
    }
}
