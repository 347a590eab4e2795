/*
 * Moves a project's textures and layouts through two stages. The deployment stage turns loose .dds
 * files into one DCX_KRAK-compressed TPF each, writes byte-identical files only once and records
 * the rest in mappings.ini, and copies .layout files. The packing stage reads those results from
 * menu\deploy\projects\<name> and merges them into the game files under menu\hi: the 00_Solo
 * BHD/BDT pair, the 01_common TPF and the 01_common layout binder. It replaces entries with
 * matching names and adds the rest. The Pack methods report through a UserInput.Message, where
 * Code 1 marks a failure. Those that read or write compressed data take an Oodle handle from
 * AssetUnpacker and release it on each exit.
 */
using System.Security.Cryptography;
using SoulsFormats;

namespace Gideon;

public static class TexturePacker
{
    /// <summary>
    /// Returns the MD5 of the file's bytes as 32 uppercase hex digits: BitConverter.ToString gives
    /// pairs like "AB-CD-...", and removing the dashes leaves "ABCD...". Equal strings are treated
    /// as identical texture content.
    /// </summary>
    public static string GetMD5HashFromFile(string fileName)
    {
        using (var md5 = MD5.Create())
        {
            using (var stream = File.OpenRead(fileName))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }

    /// <summary>
    /// Produces the per-texture files that PackSolo and PackCommon later read. Each .dds in ddsPath
    /// becomes name.tpf.dcx in targetPath, or a mappings.ini line when its bytes match an earlier
    /// file.
    /// </summary>
    public static UserInput.Message PackTexturesForDeployment(string modPath, string targetPath, string ddsPath)
    {
        string[] files = Directory.GetFiles(ddsPath, "*.dds");
        
        // uniqueFiles maps each packed name to its hash; duplicateFiles maps a skipped name to the
        // packed name with the same hash.
        var uniqueFiles = new Dictionary<string, string>();
        var duplicateFiles = new Dictionary<string, string>();
        
        // With no .dds files the method returns before touching targetPath, so results from an
        // earlier run stay in place.
        if (files.Length == 0)
        {
            return new UserInput.Message
            {
                Text = $"There were no DDS files detected in the source folder, no action needed."
            };
        }

        Directory.CreateDirectory(targetPath);

        // Sanity check, clean out existing files from the last packthrough
        foreach (string file in Directory.GetFiles(targetPath))
        {
            // Only files are removed, so an old mappings.ini goes too and is recreated below only
            // when this run finds duplicates.
            File.Delete(file);
        }
        
        // The Oodle handle is released in the finally block, also when reading, hashing or writing a
        // texture throws.
        AssetUnpacker.GrabOodle(out var handle);

        try
        {
            foreach (string file in files)
            {
                var tpf = new TPF();
                var md5 = GetMD5HashFromFile(file);
            
                var destName = Path.GetFileNameWithoutExtension(file);

           
                // Files are visited in the order Directory.GetFiles returns them, so the first of
                // a group of identical files is packed and each later one is mapped to it.
                // Example: if a.dds and b.dds hash the same and a comes first, only a.tpf.dcx is
                // written and mappings.ini gets "b|a".
                if(uniqueFiles.Values.Contains(md5))
                {
                    var previousFileName = uniqueFiles.FirstOrDefault(x => x.Value == md5).Key;

                    Console.WriteLine($"{destName} is identical to {previousFileName}, adding to mappings list and not packing texture.");
                
                    duplicateFiles.TryAdd(destName, previousFileName);
                }
                else
                {
                    byte[] data = File.ReadAllBytes(file);

                    // Each TPF holds one texture carrying the raw .dds bytes under the file's base
                    // name.
                    TPF.Texture texture = new TPF.Texture(destName, 102, 0, data);
                
                    tpf.Textures.Add(texture);
                
                    var fullTargetPath = $"{targetPath}\\{destName}.tpf.dcx";
            
                    if(File.Exists(fullTargetPath))
                    {
                        File.Delete(fullTargetPath);
                    }
            
                    tpf.Write(fullTargetPath, DCX.Type.DCX_KRAK);
                
                    uniqueFiles.TryAdd(destName, md5);
                }
            }
        }
        finally
        {
            AssetUnpacker.KillOodle(handle);
        }

        if (duplicateFiles.Count > 0)
        {
            // Each line is "duplicate|original" without extensions; PackSolo and PackCommon add
            // the folder and .tpf.dcx back.
            File.WriteAllLines(targetPath + "\\mappings.ini", duplicateFiles.Select(x => x.Key + "|" + x.Value));
        }
        
        // The count includes duplicates, so three .dds files of which one is a copy report 3
        // though only two TPFs are written.
        return new UserInput.Message
        {
            Text = $"Packed {files.Length} textures for deployment."
        };
    }

    /// <summary>
    /// Copies each .layout file into targetPath under the same name, overwriting one already there.
    /// Other files in targetPath are left as they are, and an empty source returns before the
    /// folder is created.
    /// </summary>
    public static UserInput.Message PackLayoutsForDeployment(string modPath, string targetPath, string layoutPath)
    {
        string[] files = Directory.GetFiles(layoutPath, "*.layout");
        
        if (files.Length == 0)
        {
            return new UserInput.Message
            {
                Text = $"There were no Layout files detected in the source folder, no action needed."
            };
        }

        Directory.CreateDirectory(targetPath);

        foreach (string file in files)
        {
            var destName = Path.GetFileName(file);

            File.Copy(file, targetPath + "\\" + destName, true);
        }
        
        return new UserInput.Message
        {
            Text = $"Packed {files.Length} layouts for deployment."
        };
    }

    /// <summary>
    /// Merges the project's solo textures into the 00_Solo binder, whose header (.tpfbhd) and data
    /// (.tpfbdt) files are read and written as a pair.
    /// </summary>
    public static UserInput.Message PackSolo(string modPath, string projectName)
    {
        var soloArchivePath = modPath + "\\menu\\hi\\00_Solo.tpfbhd";
        var soloArchiveDataPath = modPath + "\\menu\\hi\\00_Solo.tpfbdt";
        var texPath = modPath + $"\\menu\\deploy\\projects\\{projectName}\\solo";

        if (!File.Exists(soloArchivePath) || !File.Exists(soloArchiveDataPath))
        {
            return new UserInput.Message
            {
                Text = "Common packer could not find the BHD/BDT files.",
                Code = 1
            };
        }

        if (!Directory.Exists(texPath))
        {
            return new UserInput.Message
            {
                Text = "Common packer could not find the path containing the textures.",
                Code = 1
            };
        }
        
        string[] files = Directory.GetFiles(texPath, "*.tpf.dcx");
        
        if (files.Length == 0)
        {
            return new UserInput.Message
            {
                Text = $"There were no textures detected in the target folder, no action needed.",
                Code = 0
            };
        }

        var texCopies = new Dictionary<string, string>();
        
        var mappingsPath = texPath + "\\mappings.ini";

        if (File.Exists(mappingsPath))
        {
            // texCopies maps the entry name to write (key) to the file whose content is used
            // (value). A mappings line "b|a" becomes ...\solo\b.tpf.dcx -> ...\solo\a.tpf.dcx. A
            // line without "|" or a repeated name makes ToDictionary throw here, outside the try,
            // so the exception reaches the caller.
            texCopies = File.ReadLines(mappingsPath).ToDictionary(x => texPath + "\\" + x.Split("|")[0] + ".tpf.dcx", x => texPath + "\\" + x.Split("|")[1] + ".tpf.dcx");
        }
        
        foreach (var file in files)
        {
            // Every packed file maps to itself; keys are full paths in the same form as those
            // built from mappings.ini.
            texCopies[file] = file;
        }
                
        // Sorting by path fixes the order in which new entries receive IDs.
        texCopies = texCopies.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
        
        AssetUnpacker.GrabOodle(out var handle);

        var amountPacked = 0;
        var existingFiles = 0;
        var newFiles = 0;

        try
        {
            BXF4 archive = BXF4.Read(soloArchivePath, soloArchiveDataPath);
            // IDs for new entries start one above the highest existing ID. An archive with no
            // files makes First throw, which the catch turns into a Code 1 message.
            int newId = archive.Files.OrderByDescending(item => item.ID).First().ID + 1;
        
            foreach ((string sourceFile, string targetFile) in texCopies)
            {
                string destName = Path.GetFileName(sourceFile);

                TPF tpf = TPF.Read(targetFile);
                // The TPF is read and written again with DCX_KRAK, so a mapped duplicate gets the
                // original's bytes under its own entry name.
                var bytes = tpf.Write(DCX.Type.DCX_KRAK);
                
                var foundFile =
                    archive.Files.Find(file => file.Name == "00_Solo\\" + destName);

                if (foundFile != null)
                {
                    foundFile.Flags = Binder.FileFlags.Flag1;
                    foundFile.Bytes = bytes;

                    existingFiles++;
                }
                else
                {
                    archive.Files.Add(new BinderFile(Binder.FileFlags.Flag1,
                        newId,
                        @"00_Solo\" + destName,
                        bytes));

                    newFiles++;
                }

                // newId advances for replaced entries too, so IDs may skip. With a highest ID of
                // 40, replacing one file and then adding one gives the new entry 42.
                newId++;
                amountPacked++;
            }
        
            // Nothing is written until every entry is in place, so a failure inside the loop
            // leaves both archive files on disk as they were.
            archive.Write(soloArchivePath, soloArchiveDataPath);
        }
        catch (Exception wtf)
        {
            AssetUnpacker.KillOodle(handle);
            
            return new UserInput.Message
            {
                Code = 1,
                Text = $"Error while packing the Solo archive: {wtf}"
            };
        }
        
        AssetUnpacker.KillOodle(handle);

        return new UserInput.Message
        {
            Text = $"Solo archive: Successfully wrote {amountPacked} files ({newFiles} new files, {existingFiles} existing files replaced)"
        };
    }

    /// <summary>
    /// Merges the project's common textures into the single TPF 01_common.tpf.dcx. It matches by
    /// texture name rather than by binder entry, and builds texCopies from the files and
    /// mappings.ini the same way as PackSolo.
    /// </summary>
    public static UserInput.Message PackCommon(string modPath, string projectName)
    {
        var archivePath = modPath + "\\menu\\hi\\01_common.tpf.dcx";
        var texPath = modPath + $"\\menu\\deploy\\projects\\{projectName}\\common";

        if (!File.Exists(archivePath))
        {
            return new UserInput.Message
            {
                Text = "Common packer could not find the DCX file.",
                Code = 1
            };
        }

        if (!Directory.Exists(texPath))
        {
            return new UserInput.Message
            {
                Text = "Common packer could not find the path containing the textures.",
                Code = 1
            };
        }
        
        string[] files = Directory.GetFiles(texPath, "*.tpf.dcx");
        
        if (files.Length == 0)
        {
            return new UserInput.Message
            {
                Text = $"There were no textures detected in the target folder, no action needed.",
                Code = 0
            };
        }
        
        var texCopies = new Dictionary<string, string>();
        
        var mappingsPath = texPath + "\\mappings.ini";

        if (File.Exists(mappingsPath))
        {
            texCopies = File.ReadLines(mappingsPath).ToDictionary(x => texPath + "\\" + x.Split("|")[0] + ".tpf.dcx", x => texPath + "\\" + x.Split("|")[1] + ".tpf.dcx");
        }
        
        foreach (var file in files)
        {
            texCopies[file] = file;
        }
        
        texCopies = texCopies.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
        
        AssetUnpacker.GrabOodle(out var handle);

        var amountPacked = 0;
        var existingFiles = 0;
        var newFiles = 0;

        try
        {
            TPF commonArchive = TPF.Read(archivePath);
            
            foreach ((string sourceFile, string targetFile) in texCopies)
            {
                TPF destFile = TPF.Read(targetFile);
                
                // The name is the file name up to its first dot: "b.tpf.dcx" gives "b". A mapped
                // duplicate is therefore stored under its own name with the original's texture.
                string destName = Path.GetFileName(sourceFile).Split(".", 2)[0];
                
                // Only the first texture of each per-file TPF is used. Each file is read fresh, so
                // renaming its texture does not affect another entry mapped to the same file.
                TPF.Texture destFileTexture = destFile.Textures[0];
                destFileTexture.Name = destName;
                var foundFile = 
                    commonArchive.Textures.Find(file => file.Name == destName);
            
                if (foundFile != null)
                {
                    // For an existing texture only the bytes are replaced and its other fields are
                    // kept; a new name adds the whole texture object read from the file.
                    foundFile.Bytes = destFileTexture.Bytes;

                    existingFiles++;
                }
                else
                {
                    commonArchive.Textures.Add(destFileTexture);
                    
                    newFiles++;
                }
                
                amountPacked++;
            }

            commonArchive.Write(archivePath);
        }
        catch (Exception wtf)
        {
            AssetUnpacker.KillOodle(handle);
            
            return new UserInput.Message
            {
                Code = 1,
                Text = $"Error while packing the Common archive: {wtf}"
            };
        }
        
        AssetUnpacker.KillOodle(handle);

        return new UserInput.Message
        {
            Text = $"Common archive: Successfully wrote {amountPacked} files ({newFiles} new files, {existingFiles} existing files replaced)"
        };
    }

    /// <summary>
    /// Writes each .layout from the project's layout folder into the 01_common layout binder.
    /// Unlike the texture packers, it reads the files directly, with no mappings file.
    /// </summary>
    public static UserInput.Message PackLayout(string modPath, string projectName)
    {
        var archivePath = modPath + "\\menu\\hi\\01_common.sblytbnd.dcx";
        var layoutPath = modPath + $"\\menu\\deploy\\projects\\{projectName}\\layout";
        
        if (!File.Exists(archivePath))
        {
            return new UserInput.Message
            {
                Text = "Layout packer could not find the DCX file.",
                Code = 1
            };
        }

        if (!Directory.Exists(layoutPath))
        {
            return new UserInput.Message
            {
                Text = "Layout packer could not find the path containing the layouts.",
                Code = 1
            };
        }

        string[] files = Directory.GetFiles(layoutPath, "*.layout");
        
        if (files.Length == 0)
        {
            return new UserInput.Message
            {
                Text = $"There were no layouts detected in the target folder, no action needed.",
                Code = 0
            };
        }
        
        AssetUnpacker.GrabOodle(out var handle);

        var amountPacked = 0;
        var existingFiles = 0;
        var newFiles = 0;
        
        try
        {
            BND4 layoutArchive = BND4.Read(archivePath);
            
            int newId = layoutArchive.Files.OrderByDescending(item => item.ID).First().ID + 1;
            
            foreach (string layout in files)
            {
                var layoutFile = File.ReadAllBytes(layout);

                var layoutFileName = Path.GetFileName(layout);
                
                var foundFile = 
                    layoutArchive.Files.Find(file => file.Name.Contains(layoutFileName));

                if (foundFile != null)
                {
                    foundFile.Bytes = layoutFile;
                    
                    existingFiles++;
                }
                else
                {
                    // A new entry's internal name is this fixed folder plus the file name; its ID
                    // follows the same scheme as in PackSolo.
                    var newFile = new BinderFile(Binder.FileFlags.Flag1,
                        newId,
                        "N:\\GR\\data\\Menu\\ScaleForm\\SBLayout\\01_Common\\Hi\\" + layoutFileName,
                        layoutFile);

                    layoutArchive.Files.Add(newFile);

                    newFiles++;
                }

                newId++;
                amountPacked++;
            }

            layoutArchive.Write(archivePath);
        }
        catch (Exception wtf)
        {
            AssetUnpacker.KillOodle(handle);
            
            return new UserInput.Message
            {
                Code = 1,
                Text = $"Error while packing the Layout archive: {wtf}"
            };
        }
        
        AssetUnpacker.KillOodle(handle);

        return new UserInput.Message
        {
            Text = $"Layout archive: Successfully wrote {amountPacked} files ({newFiles} new files, {existingFiles} existing files replaced)"
        };
    }

    /// <summary>
    /// Replaces the SB_KG.layout entry in the layout binder with the copy kept next to the
    /// executable.
    /// </summary>
    public static UserInput.Message PackPS4IconLayout(string modPath)
    {
        var layoutPath = modPath + "\\menu\\hi\\01_common.sblytbnd.dcx";
        
        if (!File.Exists(layoutPath))
        {
            return new UserInput.Message
            {
                Code = 1,
                Text = $"Could not locate layout file."
            };
        }

        // Declared before the try so the catch can pass it to KillOodle; it stays null if
        // GrabOodle throws.
        nint? handle = null;

        try
        {
            AssetUnpacker.GrabOodle(out handle);

            BND4 layoutArchive = BND4.Read(layoutPath);

            var layoutFile =
                layoutArchive.Files.FirstOrDefault(file => file.Name.Contains("SB_KG.layout"));

            // Both lookups can fail after the binder has been read, so each early return releases
            // the handle itself.
            if (layoutFile == null)
            {
                AssetUnpacker.KillOodle(handle);

                return new UserInput.Message
                {
                    Code = 1,
                    Text = $"Could not find SB_KG.layout file inside the layout archive"
                };
            }

            var layoutVanillaFile = AppDomain.CurrentDomain.BaseDirectory + "\\SB_KG.layout";

            if (!File.Exists(layoutVanillaFile))
            {
                AssetUnpacker.KillOodle(handle);

                return new UserInput.Message
                {
                    Code = 1,
                    Text = $"Could not find SB_KG.layout file in the Gideon installation"
                };
            }

            // Only the bytes change; the code leaves the entry's name, ID and flags untouched.
            layoutFile.Bytes = File.ReadAllBytes(layoutVanillaFile);

            layoutArchive.Write(layoutPath);
        }
        catch (Exception wtf)
        {
            AssetUnpacker.KillOodle(handle);
            
            return new UserInput.Message
            {
                Code = 1,
                Text = $"Error while packing the layout file: {wtf}"
            };
        }
        
        AssetUnpacker.KillOodle(handle);

        return new UserInput.Message
        {
            Text = $"Successfully packed the PS4 icon layout file."
        };
    }
}
