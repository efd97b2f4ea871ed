/*
 * A Serilog sink that renders each log event as one line and appends it to a RichTextBox in a
 * color chosen by level. Emit formats the event with a fixed template and picks the color. When
 * called from another thread, it then marshals the append onto the control's UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace WUTVAnuncios.Installer.CLI.Helpers
{
    public class RichTextBoxSink : ILogEventSink
    {
        private readonly RichTextBox _output;
        private readonly MessageTemplateTextFormatter _textFormatter;

        public RichTextBoxSink(RichTextBox output)
        {
            _output = output;
            // The template prints hour, minute and milliseconds but no seconds, for example
            // 14:05:123 [INF] message. It ends with a newline so consecutive events stay on
            // separate lines.
            _textFormatter = new MessageTemplateTextFormatter(
                "{Timestamp:HH:mm:fff} [{Level:u3}] {Message:lj}{NewLine}");
        }

        public void Emit(LogEvent logEvent)
        {
            using var writer = new StringWriter();
            _textFormatter.Format(logEvent, writer);

            var formatted = writer.ToString();

            // Color según nivel de log
            var color = GetColorForLevel(logEvent.Level);

            if (_output.InvokeRequired)
            {
                // Invoke blocks the logging thread until the UI thread has appended the text, so
                // lines appear in the order events were emitted.
                _output.Invoke(new Action(() => AppendColoredText(formatted, color)));
            }
            else
            {
                AppendColoredText(formatted, color);
            }
        }

        /// <summary>
        /// Placing the caret at the end with an empty selection makes SelectionColor apply to the
        /// appended text. Resetting it afterwards keeps later appends in the default color.
        /// </summary>
        private void AppendColoredText(string text, Color color)
        {
            _output.SelectionStart = _output.TextLength;
            _output.SelectionLength = 0;
            _output.SelectionColor = color;
            _output.AppendText(text);
            _output.SelectionColor = _output.ForeColor; // restaurar color
        }

        /// <summary>
        /// Verbose and Debug are grey, Information is white and Warning is orange. Error is red and
        /// Fatal is dark red; unknown levels fall back to white.
        /// </summary>
        private Color GetColorForLevel(LogEventLevel level)
        {
            return level switch
            {
                LogEventLevel.Verbose => Color.Gray,
                LogEventLevel.Debug => Color.LightGray,
                LogEventLevel.Information => Color.White,
                LogEventLevel.Warning => Color.Orange,
                LogEventLevel.Error => Color.Red,
                LogEventLevel.Fatal => Color.DarkRed,
                _ => Color.White
            };
        }
    }
}
