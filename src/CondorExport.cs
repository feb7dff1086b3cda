using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ViewR
{
    /// <summary>
    /// Exports a survey for Condor: each swath's channel files combined into one multi-channel
    /// file, trace by trace with the channels in order, under one header, in the folder
    /// CondorExport of the project.
    /// </summary>
    public static class CondorExport
    {
        public static void CombineFilesForProject(string pathToProjectDirectory, List<Swath> swathList, string cnfFilePath, string oftprojFilePath,
            List<(int swathNumber, int trace, int sample)> surfaceFeatureData, ObjectFeatureDefinitions objectFeatureDefinitions)
        {
            string exportDirectory = Directory.CreateDirectory(Path.Combine(pathToProjectDirectory, "CondorExport")).FullName;

            foreach (Swath swath in swathList)
            {
                int traceBytes = swath.samples * (swath.bitMode / 8);
                int traces = swath.binaryFilePaths.Min(p => (int)(new FileInfo(p).Length / traceBytes));
                string name = Path.GetFileNameWithoutExtension(swath.binaryFilePaths[0]);
                name = name.Substring(0, name.LastIndexOf('_'));

                var channels = swath.binaryFilePaths.Select(File.OpenRead).ToList();
                using (var combined = File.Create(Path.Combine(exportDirectory, name + ".iprb")))
                {
                    var trace = new byte[traceBytes];
                    for (int t = 0; t < traces; t++)
                    {
                        foreach (FileStream channel in channels)
                        {
                            channel.ReadExactly(trace);
                            combined.Write(trace);
                        }
                    }
                }
                channels.ForEach(channel => channel.Dispose());

                // The first channel's header, with the channel count and the length of the
                // combined file; the per-channel offsets do not apply to it.
                var header = File.ReadLines(swath.headerFilePaths[0])
                    .Where(line => !new[] { "CHANNELS", "LAST TRACE", "CH_X_OFFSET", "CH_Y_OFFSET" }.Contains(line.Split(':', 2)[0].Trim()))
                    .Append("CHANNELS: " + swath.binaryFilePaths.Count)
                    .Append("LAST TRACE: " + traces);
                File.WriteAllLines(Path.Combine(exportDirectory, name + ".iprh"), header);
            }

            // The feature definitions: the project's .cnf, or else those in use, in its format.
            string cnfExportPath = Path.Combine(exportDirectory, "ObjectFeatureDefinitions.cnf");
            if (cnfFilePath != null)
            {
                File.Copy(cnfFilePath, cnfExportPath, true);
            }
            else if (objectFeatureDefinitions != null)
            {
                File.WriteAllLines(cnfExportPath, objectFeatureDefinitions.objectFeatureList
                    .Select(d => $"{d.Type}\t{d.Group}\t{d.Code}\t{d.ColorCode}\t{d.SymbolCode}\t{d.Size}\t{d.Width}")
                    .Prepend("VERSION:1"));
            }
            if (oftprojFilePath != null)
            {
                File.Copy(oftprojFilePath, Path.Combine(exportDirectory, Path.GetFileName(oftprojFilePath)), true);
            }

            // The surface features (the swaths' markers) as "swath trace sample 100" lines.
            File.WriteAllLines(Path.Combine(exportDirectory, "SurfaceFeatures.mrk"),
                surfaceFeatureData.Select(f => $"{f.swathNumber}\t{f.trace}\t{f.sample}\t100"));
        }
    }
}
