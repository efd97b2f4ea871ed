/*
 * Holds one device record as the validation endpoint returns it. DispositivoService deserializes
 * it case-insensitively and then reads Nombre, Instalar and CodigoTecnico to decide whether to
 * download, which package to request, which password file to open and which device name to write
 * into the app settings.
 */
using System;
using System.Text;
using WUTVAnuncios.Installer.CLI.Data.Enums;


namespace WUTVAnuncios.Installer.CLI.Data.Models
{
    public class Dispositivo
    {
        public int Id { get; set; }
        public string? Nombre { get; set; } = null;
        public byte[]? Certificado { get; set; }
        public string? CertificadoPassword { get; set; }
        public ConfiguracionDispositivoEnum Configuracion { get; set; }
        public int IdPlaylistDefault { get; set; }
        public int? IdPlaylistActual { get; set; }
        public DateTime? FechaUltimaSincronizacion { get; set; }
        public DateTime? FechaUltimaActividad { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaUltimaModificacion { get; set; }
        public string? MacAddress { get; set; }
        /// <summary>
        /// When false, the installer skips the download and only updates settings and launches the
        /// already installed app.
        /// </summary>
        public bool Instalar { get; set; }
        
        // CodigoTecnico es una propiedad calculada en base al Nombre
        public string CodigoTecnico => Convert.ToBase64String(Encoding.UTF8.GetBytes(Nombre?.Trim() ?? ""));
    }
}
