/*
 * Device screen orientation values; numbering starts at 1, so a default of zero matches no named
 * member.
 */
namespace WUTVAnuncios.Installer.CLI.Data.Enums
{
    public enum ConfiguracionDispositivoEnum
    {
        HORIZONTAL = 1,
        VERTICAL = 2
    }
}
