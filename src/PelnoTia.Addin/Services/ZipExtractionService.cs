/*
 * Unpacks a ZIP file next to itself and lists the .rfa files it contains. ExtractZipToFolder
 * returns the target folder, which can then be passed to FindRfaFiles for a recursive search. Both
 * methods throw an Exception with a Portuguese message when the path is blank or missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PelnoTia.Addin.Services
{
    public class ZipExtractionService
    {
        public string ExtractZipToFolder(string zipFilePath)
        {
            if (string.IsNullOrWhiteSpace(zipFilePath))
                throw new Exception("Arquivo ZIP inválido.");

            if (!File.Exists(zipFilePath))
                throw new Exception("Arquivo ZIP não encontrado:\n\n" + zipFilePath);

            var folder = Path.GetDirectoryName(zipFilePath);
            var name = Path.GetFileNameWithoutExtension(zipFilePath);

            // For folder\Pack.zip the target is folder\Pack. If that folder already exists, it is
            // returned as is without checking its contents, so the same ZIP is not extracted
            // twice.
            var extractPath = Path.Combine(folder, name);

            if (Directory.Exists(extractPath))
                return extractPath;

            try
            {
                ZipFile.ExtractToDirectory(zipFilePath, extractPath);
            }
            catch
            {
                // A failed extraction deletes the partial folder before rethrowing, so the
                // existence check above will not later mistake it for a finished extraction.
                if (Directory.Exists(extractPath))
                    Directory.Delete(extractPath, true);
                throw;
            }

            return extractPath;
        }

        public List<string> FindRfaFiles(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                throw new Exception("Pasta inválida.");

            if (!Directory.Exists(folderPath))
                throw new Exception("Pasta não encontrada:\n\n" + folderPath);

            // Searches every subfolder and matches files by the .rfa extension. The list keeps the
            // order in which the file system returns the files.
            var files = Directory.GetFiles(
                folderPath,
                "*.rfa",
                SearchOption.AllDirectories
            );

            return new List<string>(files);
        }
    }
}
