using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WUTVAnuncios.Installer.CLI.Helpers
{
    public static class AppCloseHelper
    {
        /// <summary>
        /// Cierra la aplicación después de 10 segundos, actualizando una sola línea en el RichTextBox con colores.
        /// </summary>
        public static async Task CloseWithDelayRichText(RichTextBox box)
        {
            // Actualizar la última línea cada segundo
            for (int i = 10; i >= 1; i--)
            {
                // Control members must be used on the thread that created the control; Invoke
                // marshals the update when this runs on another thread.
                if (box.InvokeRequired)
                {
                    box.Invoke(new Action(() =>
                    {
                        UpdateLastLine(box, $"Cerrando en {i} segundos...", Color.Orange);
                    }));
                }
                else
                {
                    UpdateLastLine(box, $"Cerrando en {i} segundos...", Color.Orange);
                }

                // Ten one-second steps plus the final one-second pause give about 11 seconds
                // before Application.Exit.
                await Task.Delay(1000);
            }

            // Mensaje final en la última línea
            if (box.InvokeRequired)
            {
                box.Invoke(new Action(() =>
                {
                    UpdateLastLine(box, "Cerrando ahora.", Color.Red);
                }));
            }
            else
            {
                UpdateLastLine(box, "Cerrando ahora.", Color.White);
            }

            await Task.Delay(1000);

            // Cerrar la aplicación
            Application.Exit();
        }

        /// <summary>
        /// Actualiza solo la última línea del RichTextBox, si no hay texto, agrega un salto de línea.
        /// Se asegura de que el texto se pinte de inmediato y no hayan fallos en el salto de línea.
        /// </summary>
        private static void UpdateLastLine(RichTextBox box, string text, Color color)
        {
            // An empty box has no line to select and replace, so the text is appended instead.
            if (box.TextLength == 0)
            {
                // Si no hay texto, agregamos un salto de línea porque el texto del Main no tuvo el salto final
                box.SelectionStart = box.TextLength;
                box.SelectionLength = 0;
                box.SelectionColor = color;
                box.AppendText(text + Environment.NewLine);  // Añadimos un salto de línea
                box.SelectionColor = box.ForeColor;
                return;
            }

            // Separar por líneas
            var lines = box.Lines;
            int lastLineIndex = lines.Length - 1;

            // Verificar si lastLineIndex es válido (no debe ser negativo)
            if (lastLineIndex < 0)
            {
                // Si el último índice es inválido, agregamos un salto de línea
                box.SelectionStart = box.TextLength;
                box.SelectionLength = 0;
                box.SelectionColor = color;
                box.AppendText(text + Environment.NewLine);  // Añadimos un salto de línea
                box.SelectionColor = box.ForeColor;
                return;
            }

            // The selection covers exactly the last line's length, so earlier log lines are left
            // untouched.
            int startIndex = box.GetFirstCharIndexFromLine(lastLineIndex);

            // Seleccionar la última línea completa
            box.SelectionStart = startIndex;
            box.SelectionLength = lines[lastLineIndex].Length;

            // Reemplazar la última línea
            box.SelectedText = text;

            // Pintar la línea actualizada
            box.SelectionStart = startIndex;
            // SelectionColor applies only to the current selection, so only the replaced text is
            // recolored.
            box.SelectionLength = text.Length;
            box.SelectionColor = color;

            // Restaurar cursor al final
            box.SelectionStart = box.TextLength;
            // Collapse the selection at the end and reset the color so later appends, such as
            // those from RichTextBoxSink, start with the default color.
            box.SelectionLength = 0;
            box.SelectionColor = box.ForeColor;
        }

        /// <summary>
        /// Schedules a Windows restart 10 seconds out through shutdown.exe and returns without
        /// waiting for it.
        /// </summary>
        public static void Reboot()
        {
            var psi = new System.Diagnostics.ProcessStartInfo("shutdown", "/r /t 10")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            System.Diagnostics.Process.Start(psi);
        }
    }
}
