// Stand-in del reproductor de señalización WUTVAnuncios.exe: no reproduce nada.
// Anota en WUTVAnuncios.log, junto a sí mismo, la hora y el NOMBRE_DISPOSITIVO de settings.json, y termina.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace WUTVAnuncios
{
    internal static class Program
    {
        private static void Main()
        {
            var carpeta = AppDomain.CurrentDomain.BaseDirectory;
            var settingsPath = Path.Combine(carpeta, "settings.json");

            var nombre = File.Exists(settingsPath)
                ? JObject.Parse(File.ReadAllText(settingsPath))["NOMBRE_DISPOSITIVO"]?.ToString()
                : "(sin settings.json)";

            File.AppendAllText(Path.Combine(carpeta, "WUTVAnuncios.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} NOMBRE_DISPOSITIVO={nombre}{Environment.NewLine}");
        }
    }
}
