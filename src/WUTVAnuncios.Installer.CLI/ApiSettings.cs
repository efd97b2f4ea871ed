/*
 * Configuration binding targets. ApiSettings receives the appsettings values the installer reads.
 * Its nested objects are created up front, so binding or object initializers can set Path and
 * Descargar directly. ApiSettings<T> is the object written as settings.json, with a single
 * NOMBRE_DISPOSITIVO member.
 */
namespace WUTVAnuncios.Installer.CLI
{
    // Sección "ApiSettings" de appsettings.json
    public class ApiSettings
    {
        public string BaseUrl { get; set; } = "";
        public string[]? MacBlacklist { get; set; }
        public int Reintentos { get; set; }
        public int TiempoDeEspera { get; set; } // minutos entre reintentos
        public OutDirSettings OutDir { get; set; } = new();
        public EndpointsSettings Endpoints { get; set; } = new();

        public class OutDirSettings
        {
            public string Path { get; set; } = "";
        }

        public class EndpointsSettings
        {
            public string Descargar { get; set; } = "";
        }
    }

    // Contenido de settings.json que lee WUTVAnuncios.exe
    public class ApiSettings<T>
    {
        public ApiSettings(T nombreDispositivo)
        {
            NOMBRE_DISPOSITIVO = nombreDispositivo;
        }

        public T NOMBRE_DISPOSITIVO { get; set; }
    }
}
