/*
 * Drives device installation against the API. It posts the machine's MAC address to validate or
 * update the device, then downloads a .7z package for the device's technical code with retries,
 * unpacks it, installs its certificates and launches the signage app.
 * DescargarInstalarCertificadoExeAsync is the main path: it either just launches the app when the
 * device is not flagged for install, or it downloads and extracts to a temp folder, expands the
 * nested certificados.zip and publish.7z, moves publish into the configured output folder,
 * installs the PFX certificates and starts the app. Every request body is the value wrapped in
 * quotes as a JSON string literal. Failures are logged through Serilog and mostly rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using Serilog;
using WUTVAnuncios.Installer.CLI.Data.Enums;
using WUTVAnuncios.Installer.CLI.Data.Models;
using WUTVAnuncios.Installer.CLI.Helpers;
using Formatting = Newtonsoft.Json.Formatting;

namespace WUTVAnuncios.Installer.CLI.Services
{
    public class DispositivoService
    {
        /// <summary>
        /// Must carry a BaseAddress, because the validate and update calls post to relative paths.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Supplies the output folder, retry count, minutes to wait between attempts and the
        /// download endpoint.
        /// </summary>
        private readonly ApiSettings _settings;
        
        public DispositivoService(ApiSettings settings, HttpClient client) 
        {
            _settings = settings;
            _client = client;

        }

        /// <summary>
        /// Returns null when the API answers 204 NoContent, which here means the MAC is not linked
        /// to a device. Otherwise the body is deserialized into a Dispositivo. Any non-2xx status
        /// throws from EnsureSuccessStatusCode and is logged and rethrown.
        /// </summary>
        public async Task<Dispositivo?> ValidateDevice(string macAddress)
        {
            // The MAC is sent as a bare JSON string, for example "AA:BB:CC:DD:EE:FF" with the
            // quotes included.
            var content = new StringContent($"\"{macAddress}\"", Encoding.UTF8, "application/json");
                
            try
            {
                var response = await _client.PostAsync($"/api/Dispositivo/ValidarMacAddress", content);

                // 🔹 Si la API respondió con error HTTP (400, 404, etc.)
                response.EnsureSuccessStatusCode();

                // si la API retorna 204 NoContent lo informamos y salimos.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    // 204 is a success code, so it passes EnsureSuccessStatusCode and has to be
                    // checked explicitly before any JSON parsing.
                    Log.Information($"[X] Dispositivo desconocido. MAC: {macAddress}. Se agrego a tabla de desconocidos. Para continuar con el proceso, debe vincular la dirección MAC Address con el dispositivo.");
                    
                    return null;
                }
                
                // --- Ahora sí, si no es "NoContent", procesamos el JSON ---
                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync();
                    throw new HttpRequestException($"Error al validar dispositivo: {response.StatusCode} - {errorText}");
                }

                // parse manual del JSON
                var jsonString = await response.Content.ReadAsStringAsync();
                // PropertyNameCaseInsensitive lets camelCase keys such as idPlaylistDefault bind
                // to the PascalCase properties.
                var dispositivo = System.Text.Json.JsonSerializer.Deserialize<Dispositivo>(jsonString, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                return dispositivo;
            }
            catch (HttpRequestException ex)
            {
                // HTTP failures are logged with the MAC for context and rethrown unchanged, so the
                // caller decides how to stop.
                Log.Error(ex, $"MACAddress: {macAddress} - Error al validar dispositivo");
                throw;
            }
            catch(Exception ex)
            {
                // Other failures, such as a body that is not valid JSON, end up here and are
                // rethrown after logging.
                Log.Error(ex, "Error al validar dispositivo");
                throw;
            }
        }
        
        /// <summary>
        /// Posts the MAC to the update endpoint and ignores the response body, so success means
        /// only a 2xx status. Only HttpRequestException is logged here; any other exception
        /// propagates without a log entry.
        /// </summary>
        public async Task UpdateDispositivo(string macAddress)
        {
            var content = new StringContent($"\"{macAddress}\"", Encoding.UTF8, "application/json");
            
            try
            {
                var response = await _client.PostAsync($"/api/Dispositivo/UpdateDispositivo", content);

                // 🔹 Si la API respondió con error HTTP (400, 404, etc.)
                response.EnsureSuccessStatusCode();

                // 🔹 Si la API respondió pero el contenido no es válido
                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync();
                    throw new HttpRequestException($"Error al actualizar dispositivo: {response.StatusCode} - {errorText}");
                }
            }
            catch (HttpRequestException ex)
            {
                Log.Error(ex, $"MACAddress: {macAddress} - Error al actualizar dispositivo");
                throw;
            }
        }
        
        /// <summary>
        /// Order matters: the output folder is wiped and recreated before publish is moved into it,
        /// and the certificate is installed before the app starts. richTextBox1 is only used to
        /// show the closing countdown when every download attempt fails. In that case the method
        /// returns without throwing.
        /// </summary>
        public async Task DescargarInstalarCertificadoExeAsync(string codigoTecnico, Dispositivo dispositivo, System.Windows.Forms.RichTextBox? richTextBox1)
        {
            try
            {
                string extractPath = _settings.OutDir.Path;

                // Devices not flagged for install skip the whole download and only refresh
                // settings.json and launch the existing app.
                if (!dispositivo.Instalar)
                {
                    Log.Information("[✓] El dispositivo ya esta marcado como instalado....");
                    EjecutarTVANUNCIOSAPP(dispositivo.Nombre);
                    
                    return;
                }

               
                // Timing starts before the first attempt, so the logged duration includes every
                // retry and the minutes spent waiting between attempts.
                Stopwatch stopwatch = Stopwatch.StartNew();

                var response = await DescargarConReintentosAsync(codigoTecnico, stopwatch);

                // Null means all attempts failed, and the helper has already logged the error and
                // stopped the stopwatch.
                if (response == null)
                {
                    await AppCloseHelper.CloseWithDelayRichText(richTextBox1);
                    return;
                }
                
                stopwatch.Stop();
                Log.Information($"[✓] Descarga completa del zip instalador en {stopwatch.Elapsed.TotalSeconds:F2} segundos.");

                // (Opcional) limpiar carpeta destino
                if (Directory.Exists(extractPath))
                    Directory.Delete(extractPath, true);

                // The destination was deleted recursively just before this, so everything
                // previously installed there, including an earlier settings.json, is gone before
                // the new files arrive.
                Directory.CreateDirectory(extractPath);
                
                // 1️⃣ Guarda el archivo .7z descargado temporalmente
                string temp7zPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.7z");
                // The package is written to a GUID-named temp file, so repeated runs never collide
                // on the same name.
                using (var fs = File.Create(temp7zPath))
                {
                     await response.Content.CopyToAsync(fs);
                }
                
                // 2️⃣ Descomprime con SharpCompress en una carpeta temporal
                string tempExtractDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                
                if (!Directory.Exists(tempExtractDir))
                    Directory.CreateDirectory(tempExtractDir);
                
                using (var archive = SevenZipArchive.Open(temp7zPath))
                {
                    // Directory entries are skipped because ExtractFullPath recreates each file's
                    // folders as it writes. Overwrite lets a later entry with the same path
                    // replace an earlier one.
                    foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                    {
                        entry.WriteToDirectory(tempExtractDir, new ExtractionOptions
                        {
                            ExtractFullPath = true,
                            Overwrite = true
                        });
                    }
                }
                
                Log.Debug("[✓] Archivo .7z principal descomprimido.");

                // 3️⃣ Dentro del contenido extraído, descomprimir los archivos de certificados y publish
                ExtraerArchivos(tempExtractDir, "certificados", "zip");
                // This call and the previous one expect certificados.zip and publish.7z side by
                // side in the extracted package. Each archive is expanded into a folder with the
                // same name and then deleted. If an archive is missing, the step leaves an empty
                // folder instead of failing.
                ExtraerArchivos(tempExtractDir, "publish", "7z");
                
                // 3.1 Mover contenido de la carpeta "publish" a la carpeta final
                MoverContenido(Path.Combine(tempExtractDir, "publish"), _settings.OutDir.Path);
                
                Log.Debug("[✓] Todo el contenido extraído y listo en: " + extractPath);
                
                // Certificates are read from the temp folder, so this step must run before the
                // cleanup below. The password is looked up as the device name plus .txt inside
                // certificados.
                InstalarCertificado(tempExtractDir, dispositivo.Nombre);
                
                // Uses the default online=true, so NOMBRE_DISPOSITIVO is written into
                // settings.json, or the file is created, before the app starts.
                EjecutarTVANUNCIOSAPP(dispositivo.Nombre);

                // 5️⃣ Limpieza
                Directory.Delete(tempExtractDir, true);
            }
            catch (HttpRequestException ex)
            {
                Log.Error(ex, "Error al descargar e instalar certificado del dispositivo");
                throw;
            }
            catch (Exception ex)
            {
                // Extraction, file-move and certificate errors land here and are rethrown after
                // logging.
                Log.Error(ex, "Error inesperado en la descarga e instalación del certificado del dispositivo.");
                throw;
            }
        }
        
        /// <summary>
        /// Searches CurrentUser\My for a certificate with the same simple name and the expected
        /// issuer. It keeps that certificate when its chain builds and the thumbprint matches.
        /// Otherwise it removes the match and imports every certificate in the PFX: self-signed
        /// ones go into LocalMachine\Root and all others into CurrentUser\My.
        /// </summary>
        public  void InstalarCertificado(string basePath, string nombre)
        {
            bool replaceRoots = false;

            try
            {
                var certsPath = Path.Combine(basePath, "certificados");
                
                // Only the first .pfx returned is used. If several exist, which one is chosen
                // depends on the order the directory lists them.
                var pfxFile     = Directory
                                    .GetFiles(certsPath, "*.pfx")
                                    .FirstOrDefault() 
                                    ?? throw new FileNotFoundException($"No se encontró ningún archivo .pfx en: {certsPath}");
                // The password file is named after the device, for example Nombre TV01 gives
                // TV01.txt, and a null Nombre gives .txt.
                var passwordFile= Path.Combine(certsPath, nombre + ".txt");
                
                if (!File.Exists(passwordFile))
                    throw new FileNotFoundException($"No se encontró pass.txt en: {certsPath}");

                // Trim removes a trailing newline or spaces that would otherwise become part of
                // the password.
                var password = File.ReadAllText(passwordFile, Encoding.UTF8).Trim();
                
                Log.Debug($"[✓] Encontrado PFX: {Path.GetFileName(pfxFile)}");
                Log.Debug($"[✓] Password leída.");

                // PersistKeySet keeps the private key stored after this object is gone, and
                // Exportable allows the key to be exported later.
                var newCert = new X509Certificate2(
                    pfxFile,
                    password,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
                );

                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);

                    // Obtener el SimpleName del nuevo certificado
                    var newName = newCert.GetNameInfo(X509NameType.SimpleName, false);

                    bool certExists = false;

                    // Buscar certificados con el mismo SimpleName
                    foreach (var existingCert in store.Certificates)
                    {
                        var existingName = existingCert.GetNameInfo(X509NameType.SimpleName, false);
                        var issuer = existingCert.Issuer;

                        if (existingName.Equals(newName, StringComparison.OrdinalIgnoreCase) &&
                            issuer.Equals("CN=signage-ca.example", StringComparison.OrdinalIgnoreCase))
                        {
                            certExists = true;
                            Log.Debug($"[i] Encontrado certificado: {existingCert.Subject} (vence {existingCert.NotAfter})");

                            // 🔹 Primero validar si el Root está en la cadena y si es válido
                            var chain = new X509Chain();
                            // Revocation is not checked, so validity depends on trust, dates and
                            // structure; for example, an expired or untrusted root makes Build
                            // return false.
                            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            var chainValid = chain.Build(existingCert);

                            if (!chainValid)
                            {
                                Log.Debug("[!] La cadena del certificado instalado NO es válida:");
                                foreach (var status in chain.ChainStatus)
                                    Log.Debug($"[!] {status.StatusInformation.Trim()} (Código: {status.Status})");
                                
                                // Eliminar el certificado porque la cadena es inválida
                                replaceRoots = true;
                                store.Remove(existingCert);

                                Log.Debug("[i] Se eliminará el certificado existente debido a problemas en la cadena de certificación.");
                            }
                            else
                            {
                                // 🔹 La cadena es válida → proceder a comparar Thumbprint y fechas
                                if (newCert.Thumbprint != existingCert.Thumbprint)
                                {
                                    // With a valid chain, a different thumbprint means a different
                                    // certificate. It is replaced no matter which of the two
                                    // expires later.
                                    store.Remove(existingCert);
                                    Log.Debug($"[i] El nuevo certificado vence más tarde ({newCert.NotAfter}), se reemplazará.");
                                    replaceRoots = true;
                                }
                                else
                                {
                                    Log.Debug($"[i] El certificado ya está instalado con el mismo Thumbprint: {existingCert.Thumbprint}");
                                }
                            }

                            // Leaving right after the first match also means the store collection
                            // is not iterated further after a Remove.
                            break; // ya procesamos el certificado que coincide
                        }
                    }
                    
                    if (!certExists)
                    {
                        Log.Debug("[i] No se encontró certificado existente. Se instalará el nuevo.");
                        // With no match, this is a fresh install, and it goes through the same
                        // full import path below.
                        replaceRoots = true; // si no existe, lo agregamos
                    }

                    // This flag is true in every case except a matching certificate whose chain is
                    // valid and whose thumbprint is identical.
                    if (replaceRoots)
                    {
                        // 1️⃣ Cargar todos los certificados del PFX
                        var certCollection = new X509Certificate2Collection();
                        // Importing the collection brings in the whole chain contained in the PFX,
                        // not just the single certificate loaded into newCert.
                        certCollection.Import(
                            pfxFile,
                            password,
                            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
                        );

                        // 2️⃣ Instalar cada certificado en su store correspondiente
                        foreach (var cert in certCollection)
                        {
                            // Self-signed detection compares subject and issuer strings exactly.
                            // An intermediate CA, whose subject differs from its issuer, therefore
                            // goes to the personal store like a leaf.
                            if (cert.Subject == cert.Issuer)
                            {
                                // Es un Root CA
                                using (var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                                {
                                    rootStore.Open(OpenFlags.ReadWrite);

                                    // 🔹 Eliminar Roots existentes con el mismo Subject
                                    var existingRoots = rootStore.Certificates
                                        .Find(X509FindType.FindBySubjectDistinguishedName, cert.Subject, false);

                                    // Every root with the same distinguished name is removed
                                    // first, so only the newly imported copy remains. validOnly
                                    // false makes the search find expired or untrusted copies too.
                                    foreach (var existing in existingRoots)
                                    {
                                        rootStore.Remove(existing);
                                        Log.Debug($"[i] Root existente eliminado: {existing.Subject}");
                                    }

                                    // 🔹 Agregar el nuevo Root
                                    rootStore.Add(cert);
                                    Log.Debug($"[✓] Root agregado: {cert.Subject}");
                                }
                            }
                            else
                            {
                                // Es un certificado final

                                // 🔹 Eliminar cualquier certificado final existente con el mismo Subject
                                var existingLeaves = store.Certificates
                                    .Find(X509FindType.FindBySubjectDistinguishedName, cert.Subject, false);

                                // Same-subject certificates already in My are removed before
                                // adding, so repeated installs leave exactly one copy.
                                foreach (var existing in existingLeaves)
                                {
                                    store.Remove(existing);
                                    Log.Debug($"[i] Leaf existente eliminado: {existing.Subject}");
                                }

                                // 🔹 Agregar el nuevo certificado final
                                store.Add(cert);
                                Log.Debug($"[✓] Leaf agregado: {cert.Subject}");
                            }
                        }
                    }
                    
                    store.Close();
                }

                Log.Debug("[✓] Certificado instalado para CurrentUser");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ha ocurrido un error al instalar el certificado del dispositivo.");
                throw;
            }
            
        }
        
        /// <summary>
        /// When online is true, it writes NOMBRE_DISPOSITIVO into settings.json in the output
        /// folder, updating the file or creating it. It then starts WUTVAnuncios.exe with that
        /// folder as the working directory. A missing executable is only logged as a warning and
        /// does not propagate, while other errors are rethrown.
        /// </summary>
        public void EjecutarTVANUNCIOSAPP(string nombre, bool online = true)
        {
            var urlApp = Path.Combine(_settings.OutDir.Path, "WUTVAnuncios.exe");
            var jsonPath = Path.Combine(_settings.OutDir.Path, "settings.json");
            
            try
            {
                // Actualizar la configurracion del nombre del dispositivo
                if (File.Exists(jsonPath) & online)
                {
                    AplicarConfig(jsonPath, nombre);
                }
                else if(!File.Exists(jsonPath) & online)
                {
                    CrearConfig(jsonPath, nombre);
                }

                // Ejecutar la App
                if (File.Exists(urlApp))
                {
                    Log.Debug($"[✓] Ejecutando aplicación: {urlApp}");

                    // The app is started without waiting for it to exit, so the installer
                    // continues immediately.
                    var process = new Process();
                        
                    process.StartInfo.FileName = urlApp;
                    process.StartInfo.WorkingDirectory =  _settings.OutDir.Path;
                        
                    process.Start();
                }
                else
                {
                    throw new FileNotFoundException($"No se encontró la aplicación a ejecutar: {urlApp}");
                }
            }
            catch (FileNotFoundException ex)
            {
                var msg = $"[X] No se encontró la aplicación 'WUTVAnuncios.exe' en la ruta: {urlApp}. " +
                          "Verifique que la aplicación esté correctamente instalada o compilada.";

                Log.Warning(ex, msg);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ocurrió un error inesperado al intentar iniciar la app TV Anuncios");
                
                throw;
            }
        }
        
        /// <summary>
        /// Rewrites settings.json only when nombre is non-empty and the key is either missing or
        /// different ignoring case. For example, a stored tv01 and a nombre of TV01 count as equal,
        /// so the file is left untouched. Other keys survive because the whole parsed object is
        /// written back, indented.
        /// </summary>
        private void AplicarConfig(string jsonPath, string nombre)
        {
            Log.Debug($"[✓] Modificando archivo 'settings.json': {jsonPath}");

            var jsonString = File.ReadAllText(jsonPath, Encoding.UTF8);
            var jsonObject = JObject.Parse(jsonString);

            var valueOriginal = jsonObject["NOMBRE_DISPOSITIVO"]?.ToString();
    
            if (!string.IsNullOrEmpty(nombre) && 
                (!jsonObject.ContainsKey("NOMBRE_DISPOSITIVO") || 
                 !string.Equals(valueOriginal, nombre, StringComparison.OrdinalIgnoreCase)))
            {
                jsonObject["NOMBRE_DISPOSITIVO"] = nombre;

                File.WriteAllText(jsonPath, jsonObject.ToString(Formatting.Indented));
                Log.Debug($"[✓] NOMBRE_DISPOSITIVO actualizado a '{nombre}'");
            }
            else
            {
                Log.Debug($"[i] NOMBRE_DISPOSITIVO ya tiene el valor '{valueOriginal}', no se realizaron cambios.");
            }
        }

        /// <summary>
        /// Serializes a new ApiSettings&lt;string&gt; built from nombre with Newtonsoft and writes
        /// it as the entire file contents, replacing nothing else because the file did not exist.
        /// </summary>
        private void CrearConfig(string jsonPath, string nombre)
        {
            Log.Debug($"[!] Creando archivo 'settings.json': {jsonPath}");

            var apiSettings = new ApiSettings<string>(nombre);
            
            var jsonString = JsonConvert.SerializeObject(apiSettings, Formatting.Indented);
            File.WriteAllText(jsonPath, jsonString);

            Log.Debug($"[✓] Archivo 'settings.json' creado correctamente con NOMBRE_DISPOSITIVO = '{nombre}'");
        }
        
        #region Utils Compresion de Archivo 
        
        /// <summary>
        /// Expands path/target.compresion into path/target and then deletes the archive; for
        /// example, certificados with zip reads certificados.zip into the certificados folder. Any
        /// value other than zip is treated as 7z. The zip branch throws if a file already exists in
        /// the destination, while the 7z branch overwrites.
        /// </summary>
        private static void ExtraerArchivos(string path, string? target, string compresion)
        {
            var archivo = Path.Combine(path, $"{target}.{compresion}");
            var destino = Path.Combine(path, target ?? "");
            
            if (!Directory.Exists(destino))
                Directory.CreateDirectory(destino);

            if (File.Exists(archivo))
            {
                if (compresion == "zip")
                {
                    ZipFile.ExtractToDirectory(archivo, destino);
                }
                else
                {
                    using (var arch = SevenZipArchive.Open(archivo))
                    {
                        arch.WriteToDirectory(destino, new ExtractionOptions
                        {
                            ExtractFullPath = true, 
                            Overwrite = true
                        });
                    }

                }

                File.Delete(archivo);
            }
        }

        /// <summary>
        /// Moves only the top-level files and folders of origen into destino, so nested content
        /// travels with its folder. File.Move and Directory.Move throw if the target name already
        /// exists, which the caller avoids by wiping destino first.
        /// </summary>
        private static void MoverContenido(string origen, string destino)
        {
            // Mover archivos
            foreach (var file in Directory.GetFiles(origen))
            {
                var fileName = Path.GetFileName(file);
                var destFile = Path.Combine(destino, fileName);
                File.Move(file, destFile);
            }

            // Mover carpetas
            foreach (var dir in Directory.GetDirectories(origen))
            {
                var dirName = Path.GetFileName(dir);
                var destDir = Path.Combine(destino, dirName);

                Directory.Move(dir, destDir);
            }
        }
        #endregion
        
        /// <summary>
        /// Posts the technical code to the configured endpoint up to Reintentos times, waiting
        /// TiempoDeEspera minutes between attempts but not after the last one. It returns the first
        /// 2xx response. For example, Reintentos 3 and TiempoDeEspera 5 allow three attempts and
        /// ten minutes of waiting before giving up with null. A Reintentos of zero or less sends
        /// nothing and returns null at once.
        /// </summary>
        private async Task<HttpResponseMessage?> DescargarConReintentosAsync(string codigoTecnico, Stopwatch stopwatch)
        {
            bool success = false;
            HttpResponseMessage? response = null;
            int maxRetries = _settings.Reintentos; // usar la configuración
            int retryCount = 0;

            while (retryCount < maxRetries && !success)
            {
                try
                {
                    retryCount++;
                    // The code is sent as a quoted JSON string, like the MAC in the other calls.
                    var content = new StringContent($"\"{codigoTecnico}\"", Encoding.UTF8, "application/json");
                    response = await _client.PostAsync(_settings.Endpoints.Descargar, content);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        success = true;
                        return response;
                    }
                    else
                    {
                        // The body of a failed response is read only to build the warning message.
                        var errorText = await response.Content.ReadAsStringAsync();
                        var errorMessage = $"Error al descargar certificado y WUTVAnuncios (intento {retryCount}/{maxRetries}): {response.StatusCode} - {errorText}";
                        Log.Warning(errorMessage);
                        
                        if (retryCount < maxRetries)
                        {
                            Log.Information($"Reintentando en {_settings.TiempoDeEspera} minutos...");
                            await Task.Delay(TimeSpan.FromMinutes(_settings.TiempoDeEspera));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions, including network errors and timeouts, count as a used attempt
                    // and are never rethrown, so the caller only ever sees null.
                    Log.Warning(ex, $"Excepción en intento {retryCount}/{maxRetries}");
                    if (retryCount < maxRetries)
                    {
                        Log.Information($"Reintentando en {_settings.TiempoDeEspera} minutos...");
                        await Task.Delay(TimeSpan.FromMinutes(_settings.TiempoDeEspera));
                    }
                }
            }

            // Stopping here keeps the elapsed time correct on the failure path; on success the
            // caller stops the stopwatch itself.
            stopwatch.Stop();
            var finalErrorMessage = $"Fallaron todos los intentos de descarga después de {maxRetries} intentos";
            Log.Error(finalErrorMessage);
            
            // Si llegamos aquí, no se pudo descargar y siempre debe cerrar la app
            return null;
        }
    }
}
