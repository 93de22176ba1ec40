/*
 * Defines ready-made tool descriptors and an extension that adds them to a registry. One tool
 * reports the server's current date and time; the other three read, write or list files within the
 * process's current directory. Every descriptor property builds a new object on each read.
 * Executors pull arguments through ToolHelpers and turn expected failures, such as a path outside
 * the base directory, a missing file or an IO error, into error results instead of throwing. With
 * the ToolRegistry in this program, registering the standard set twice on one registry throws
 * InvalidOperationException at the first repeated name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeMex.Tools.Models;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Interfaces;

namespace ValdeMex.Tools.Standard
{
    public static class SystemTools
    {
        public static LLMToolDescriptor GetCurrentDateTime => new()
        {
            Name = "get_current_datetime",
            Description = "Obtiene la fecha, hora, día de la semana y zona horaria actual del servidor. Úsalo siempre que necesites saber qué día es hoy o evaluar referencias temporales relativas.",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(new Dictionary<string, (string, string, bool)>
            {
                { "timezone", ("string", "Zona horaria opcional (ej. 'UTC', 'Europe/Madrid'). Si no se especifica, usa la local del servidor.", false) }
            }),
            Executor = async (context) =>
            {
                // Everything after this is synchronous. Yielding first returns an incomplete task
                // to the caller and runs the rest as a continuation.
                await Task.Yield();
                string? timezone = ToolHelpers.TryGetArgument<string>(context, "timezone");
                DateTime localTime;
                string finalTimezone;
                // Starts as UTC, and only the local and named-zone branches replace it. For "utc"
                // and for the fallback, is_daylight_saving is computed against UTC and comes out
                // false.
                TimeZoneInfo zone = TimeZoneInfo.Utc;

                try
                {
                    // A missing or blank argument, and "local" in any casing, all give the
                    // server's local clock.
                    if (string.IsNullOrWhiteSpace(timezone) || timezone.Equals("local", StringComparison.OrdinalIgnoreCase))
                    {
                        localTime = DateTime.Now;
                        finalTimezone = TimeZoneInfo.Local.Id;
                        zone = TimeZoneInfo.Local;
                    }
                    else if (timezone.Equals("utc", StringComparison.OrdinalIgnoreCase))
                    {
                        // UtcNow has Kind Utc, so the ISO field ends in Z. DateTime.Now above has
                        // Kind Local and gives an offset such as +02:00.
                        localTime = DateTime.UtcNow;
                        finalTimezone = "UTC";
                    }
                    else
                    {
                        // Accepted ids come from the operating system's time zone data. An unknown
                        // id raises TimeZoneNotFoundException, which is handled below.
                        TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(timezone);
                        // ConvertTimeFromUtc returns Kind Unspecified, so current_date_time_iso
                        // for a named zone carries no offset. At 10:00 UTC, Europe/Madrid in
                        // summer gives 12:00:00 with nothing after the fraction.
                        localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
                        finalTimezone = tz.Id;
                        zone = tz;
                    }
                }
                catch (TimeZoneNotFoundException)
                {
                    // Falls back to UTC time and says so in the timezone text instead of failing
                    // the tool call; zone stays UTC.
                    localTime = DateTime.UtcNow;
                    finalTimezone = "UTC (Fallback due to unknown timezone)";
                }

                // All fields come from the same localTime value, with time on a 24-hour clock. The
                // os field holds the processor architecture from OSArchitecture; the operating
                // system text is in os_description.
                return ToolHelpers.CreateSuccess(
                    context.ToolName,
                    context.ToolName,
                    new
                    {
                        current_date_time_iso = localTime.ToString("o"),
                        date = localTime.ToString("yyyy-MM-dd"),
                        time = localTime.ToString("HH:mm:ss"),
                        day_of_week = localTime.DayOfWeek.ToString(),
                        is_daylight_saving = zone.IsDaylightSavingTime(localTime),
                        timezone = finalTimezone,
                        os = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                        os_description = System.Runtime.InteropServices.RuntimeInformation.OSDescription
                    }
                );
            },
            SideEffects = ToolSideEffects.None,
            Idempotent = false,
            Timeout = TimeSpan.FromSeconds(2)
        };
    }
    /// <summary>
    /// All three executors run IsOutsideBaseDirectory before touching the disk and report a refused
    /// path as an error result.
    /// </summary>
    public static class FileSystemTools
    {
        // Las rutas se resuelven contra el directorio actual del proceso y no pueden salir de él.
        private static bool IsOutsideBaseDirectory(string path)
        {
            // GetFullPath resolves a relative path against the current directory and collapses dot
            // segments before the comparison. With current directory /app, "../etc/x" gives the
            // relative path "../etc/x" and is refused. "data/a.txt" stays inside, and the
            // directory itself gives "." and is allowed.
            string relative = Path.GetRelativePath(Directory.GetCurrentDirectory(), Path.GetFullPath(path));
            // GetRelativePath returns a rooted path for a target on another root or drive, and
            // that is refused. The separator test keeps a name such as "..notes" inside the
            // directory allowed. The boundary is the current directory at call time, so changing
            // it moves the limit.
            return relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative);
        }

        public static LLMToolDescriptor ReadTextFile => new()
        {
            Name = "read_text_file",
            Description = "Lee el contenido completo en texto plano de un archivo local.",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(new Dictionary<string, (string, string, bool)>
            {
                { "file_path", ("string", "Ruta absoluta o relativa del archivo a leer.", true) }
            }),
            Executor = async (context) =>
            {
                string filePath = ToolHelpers.GetArgument<string>(context, "file_path");
                
                if (IsOutsideBaseDirectory(filePath))
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName, $"Path outside the base directory: {filePath}");
                }

                // File.Exists is also false for a directory path or for one the process cannot
                // access, so those cases report "File not found" too.
                if (!File.Exists(filePath))
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName, $"File not found: {filePath}");
                }

                try
                {
                    // Reads the whole file into memory. The length field is the number of
                    // characters decoded, not bytes on disk, and file_path is echoed as the caller
                    // gave it, not resolved.
                    string content = await File.ReadAllTextAsync(filePath, context.CancellationToken).ConfigureAwait(false);
                    return ToolHelpers.CreateSuccess(context.ToolName, context.ToolName, new { file_path = filePath, content = content, length = content.Length });
                }
                catch (Exception ex)
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName, $"Error reading file: {ex.Message}");
                }
            },
            SideEffects = ToolSideEffects.ReadOnly,
            Idempotent = true
        };

        public static LLMToolDescriptor WriteTextFile => new()
        {
            Name = "write_text_file",
            Description = "Escribe texto plano en un archivo local. Si no existe, lo crea. Si existe, lo sobrescribe.",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(new Dictionary<string, (string, string, bool)>
            {
                { "file_path", ("string", "Ruta absoluta o relativa del archivo a escribir.", true) },
                { "content", ("string", "Contenido de texto a escribir en el archivo.", true) },
                { "append", ("boolean", "Si es true, añade al final del archivo en lugar de sobreescribir. Default: false.", false) }
            }),
            Executor = async (context) =>
            {
                string filePath = ToolHelpers.GetArgument<string>(context, "file_path");
                string content = ToolHelpers.GetArgument<string>(context, "content");
                // append falls back to false when the argument is absent, so the default mode
                // overwrites.
                bool append = ToolHelpers.TryGetArgument<bool>(context, "append", false);

                if (IsOutsideBaseDirectory(filePath))
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName, $"Path outside the base directory: {filePath}");
                }

                try
                {
                    // Asegurar directorio
                    string? directory = Path.GetDirectoryName(filePath);
                    // GetDirectoryName gives an empty string for a bare file name, which skips
                    // creation. CreateDirectory builds every missing level, so a/b/c.txt creates
                    // both a and a/b.
                    if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    if (append)
                    {
                        await File.AppendAllTextAsync(filePath, content, context.CancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Creates the file, or truncates an existing one, before writing.
                        await File.WriteAllTextAsync(filePath, content, context.CancellationToken).ConfigureAwait(false);
                    }

                    // bytes_written reports content.Length, a count of UTF-16 characters: "ñ"
                    // counts as 1 here, though UTF-8 stores it in two bytes.
                    return ToolHelpers.CreateSuccess(context.ToolName, context.ToolName, new
                    {
                        file_path = filePath,
                        bytes_written = content.Length,
                        mode = append ? "append" : "overwrite",
                        success = true
                    });
                }
                catch (Exception ex)
                {
                    // OperationCanceledException from the token is also an Exception, so a
                    // cancelled write ends up as an error result, not a thrown cancellation.
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName, $"Error writing file: {ex.Message}");
                }
            },
            SideEffects = ToolSideEffects.WriteLocal,
            Idempotent = false // Append no es idempotente
        };

        public static LLMToolDescriptor ListDirectory => new()
        {
            Name = "list_directory",
            Description = "Lista los archivos y subdirectorios de una carpeta local.",
            ParametersSchema = ToolHelpers.CreateSimpleSchema(new Dictionary<string, (string, string, bool)>
            {
                { "directory_path", ("string", "Ruta de la carpeta a inspeccionar.", true) }
            }),
            Executor = async (context) =>
            {
                // Same reason as in the date tool: the listing below is synchronous.
                await Task.Yield();
                string dirPath = ToolHelpers.GetArgument<string>(context, "directory_path");
                
                if (IsOutsideBaseDirectory(dirPath))
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName, $"Path outside the base directory: {dirPath}");
                }

                // Directory.Exists is false for a file path as well as for a missing folder.
                if (!Directory.Exists(dirPath))
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName, $"Directory not found: {dirPath}");
                }

                try
                {
                    // GetFiles and GetDirectories read the disk here, inside the try, and cover
                    // only the top level. The deferred Select just trims each full path to its
                    // name, so the results hold names without paths.
                    var files = Directory.GetFiles(dirPath).Select(f => Path.GetFileName(f));
                    var folders = Directory.GetDirectories(dirPath).Select(d => Path.GetFileName(d));

                    return ToolHelpers.CreateSuccess(context.ToolName, context.ToolName, new
                    {
                        path = dirPath,
                        files = files,
                        directories = folders
                    });
                }
                catch (Exception ex)
                {
                    return ToolHelpers.CreateError(context.ToolName, context.ToolName, $"Error listing directory: {ex.Message}");
                }
            },
            SideEffects = ToolSideEffects.ReadOnly,
            Idempotent = true
        };
    }

    /// <summary>
    /// Extension methods to mass register standard tools into the registry.
    /// </summary>
    public static class ToolRegistryExtensions
    {
        /// <summary>
        /// Registers standard built-in tools into the ToolRegistry.
        /// </summary>
        public static IToolRegistry RegisterStandardTools(this IToolRegistry registry, bool includeFileSystemTools = true)
        {
            // The date tool is always added; the file tools only when includeFileSystemTools is
            // true, which is its default.
            registry.Register(SystemTools.GetCurrentDateTime);

            if (includeFileSystemTools)
            {
                registry.Register(FileSystemTools.ReadTextFile);
                registry.Register(FileSystemTools.WriteTextFile);
                registry.Register(FileSystemTools.ListDirectory);
            }

            // Returns the same registry so that calls can be chained.
            return registry;
        }
    }
}
