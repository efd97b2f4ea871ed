using System;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Configuration;


namespace WUTVAnuncios.Installer.CLI.Helpers
{
    public class GeneralInfoHelper
    {
        /// <summary>
        /// Obtiene la dirección MAC de la interfaz de red más adecuada,
        /// evitando interfaces virtuales o inestables.
        /// </summary>
        public static string? GetMacAddress(ApiSettings settings)
        {
            // Tipos preferidos
            var preferedTypes = new[]
            {
                NetworkInterfaceType.Ethernet,
                NetworkInterfaceType.GigabitEthernet,
                NetworkInterfaceType.FastEthernetFx,
                NetworkInterfaceType.FastEthernetT
            };

            // Blacklist desde settings
            var blacklist = settings.MacBlacklist ?? Array.Empty<string>();

            // Selección de interfaz
            var selectedNic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic =>
                    nic.OperationalStatus == OperationalStatus.Up &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    !blacklist.Any(b => nic.Description.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    nic.GetPhysicalAddress().GetAddressBytes().Length == 6
                )
                .OrderByDescending(nic => preferedTypes.Contains(nic.NetworkInterfaceType)) // prioridad a tipos buenos
                .ThenBy(nic => nic.Id) // desempate estable
                .FirstOrDefault();

            if (selectedNic == null)
                return null;

            // Convertir a formato XX:XX:XX:XX:XX:XX
            var addressBytes = selectedNic.GetPhysicalAddress().GetAddressBytes();
            return string.Join(":", addressBytes.Select(b => b.ToString("X2")));
        }

        public static IConfigurationRoot GetConfiguration(string environment)
        {
            return new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: true)
                .Build();
        }

        public static string GetEnvironment()
        {
#if DEBUG
            return "Development";
#else
            return "Release";
#endif
        }
    }
}
