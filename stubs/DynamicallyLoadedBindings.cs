// Sostituto del pacchetto FFmpeg.AutoGen.Bindings.DynamicallyLoaded, che il registro NuGet non serve:
// contiene solo cio' che Main usa (LibrariesPath e Initialize). Carica le librerie FFmpeg da LibrariesPath
// e collega ogni campo di FFmpeg.AutoGen.Abstractions.vectors alla funzione esportata con lo stesso nome.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen.Abstractions;

namespace FFmpeg.AutoGen.Bindings.DynamicallyLoaded
{
    public static class DynamicallyLoadedBindings
    {
        public static string LibrariesPath { get; set; } = string.Empty;

        public static void Initialize()
        {
            // Prima le dipendenze, poi chi le usa.
            var libraries = new (string Name, int Major)[]
            {
                ("avutil", ffmpeg.LIBAVUTIL_VERSION_MAJOR),
                ("swresample", ffmpeg.LIBSWRESAMPLE_VERSION_MAJOR),
                ("swscale", ffmpeg.LIBSWSCALE_VERSION_MAJOR),
                ("avcodec", ffmpeg.LIBAVCODEC_VERSION_MAJOR),
                ("avformat", ffmpeg.LIBAVFORMAT_VERSION_MAJOR),
                ("avfilter", ffmpeg.LIBAVFILTER_VERSION_MAJOR),
            };
            var handles = new List<IntPtr>();
            foreach (var (name, major) in libraries)
            {
                // On macOS this still builds a .so name, unlike the published package, which loads
                // .dylib files there.
                string file = OperatingSystem.IsWindows() ? $"{name}-{major}.dll" : $"lib{name}.so.{major}";
                handles.Add(NativeLibrary.Load(Path.Combine(LibrariesPath, file)));
            }

            foreach (FieldInfo field in typeof(vectors).GetFields(BindingFlags.Public | BindingFlags.Static))
                foreach (IntPtr handle in handles)
                    if (NativeLibrary.TryGetExport(handle, field.Name, out IntPtr address))
                    {
                        field.SetValue(null, Marshal.GetDelegateForFunctionPointer(address, field.FieldType));
                        break;
                    }
        }
    }
}
