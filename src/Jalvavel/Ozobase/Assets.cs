/*
 * Publishes a local folder of asset files to the realtime database as a new version, and reads
 * that version back. Upload gathers each file with its sibling .json metadata. It writes file
 * data, per-file info and per-directory info under a freshly pushed node in assets/versions, then
 * queues the switch of assets/liveVersion to that node and the deletion of the old version.
 * Explore and Fetch first resolve liveVersion into CurrentVersionedRoot through
 * UpdateVersionedRoot, because every private Ref property hangs off that field. Explore lists
 * directories and then their files by directory key, and Fetch decodes one file's base64 data by
 * its id.
 */
using EvFirebase;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Jalvavel.Ozobase {

    /// <summary>
    /// CurrentVersionedRoot is the one piece of state shared by every read and by Upload. Upload
    /// sets it to the new version before writing, so Fetch, which does not force a refresh, uses
    /// whatever root was set last.
    /// </summary>
    public class Assets {

        /// <summary>
        /// Forces a fresh read of liveVersion, then offers the root directory (empty path, crc =
        /// the hash over the whole upload) to the filter; if the filter declines it, Explore ends
        /// with Errors.None and reports no files. Otherwise each directory the filter accepts is
        /// read through GrabFileInfo and handleFileInfo is called once per file. onFinish comes
        /// when the shared counter reaches zero, or with Unknown on a failed read.
        /// </summary>
        public void Explore(Func<DirInfo, bool> shouldGrabFileInfosForDirectory, Action<FileInfo> handleFileInfo, Action<Errors> onFinish)
        {
            UpdateVersionedRoot(true, versionError => {
                if (versionError == null)
                {
                    RootHashRef.SingleValueChange((rootSnapshot, rootError) => {
                        if (rootError == null)
                        {
                            // The root entry has no directory key; its crc is the global CRC
                            // Upload built over every file's data and metadata.
                            var rootDirInfo = new DirInfo { path = string.Empty, crc = rootSnapshot.DeserializeObject<uint>() };
                            if (shouldGrabFileInfosForDirectory(rootDirInfo))
                            {
                                DirInfosRef.SingleValueChange((dirInfoSnapshot, dirInfoError) => {
                                    if (dirInfoError == null)
                                    {
                                        // An upload with no files leaves no listing at all.
                                        var dirInfos = dirInfoSnapshot.DeserializeObject<Dictionary<string, DirInfo>>() ?? new Dictionary<string, DirInfo>();
                                        // The counter is shared by every directory read that is
                                        // still outstanding. It starts at the directory count so
                                        // that onFinish fires only once the last one has been
                                        // accounted for, or at once when there is none.
                                        var counter = new Counter { Count = dirInfos.Count };
                                        if (counter.Count == 0 && onFinish != null)
                                        {
                                            onFinish(Errors.None);
                                        }
                                        foreach (var kvp in dirInfos)
                                        {
                                            if (shouldGrabFileInfosForDirectory(kvp.Value))
                                            {
                                                // GrabFileInfo decrements this same counter when its
                                                // directory arrives, or zeroes it on error.
                                                GrabFileInfo(kvp.Key, handleFileInfo, onFinish, counter);
                                            }
                                            else if (--counter.Count == 0 && onFinish != null)
                                            {
                                                onFinish(Errors.None);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (onFinish != null)
                                            onFinish(Errors.Unknown);
                                    }
                                });
                            }
                            else
                            {
                                if (onFinish != null)
                                    onFinish(Errors.None);
                            }
                        }
                        else
                        {
                            if (onFinish != null)
                                onFinish(Errors.Unknown);
                        }
                    });
                }
                else
                {
                    // Reached when liveVersion cannot be read, or when its value is empty, or when
                    // it cannot be decoded and no earlier root was cached.
                    if (onFinish != null)
                        onFinish(Errors.Unknown);
                }
            });
        }

        /// <summary>
        /// Uses the cached version root when there is one (force is false), so liveVersion is read
        /// only on the first call or after an earlier resolve failed. fileInfo.id is the key under
        /// fileData, as GrabFileInfo fills it in from the listing.
        /// </summary>
        public void Fetch(FileInfo fileInfo, Action<FileInfo, byte[], Errors> handleAssetData)
        {
            UpdateVersionedRoot(false, versionError => {
                if (versionError == null)
                {
                    FileDataRef.Child(fileInfo.id).SingleValueChange((snapshot, error) => {
                        // Data missing from the cached version, e.g. one a later upload deleted,
                        // is reported as an error.
                        if (error == null && snapshot.Exists)
                        {
                            // Upload stores file bytes as a JSON string of base64, so the value is
                            // read as a string and decoded back to the original bytes.
                            handleAssetData(fileInfo, Convert.FromBase64String(snapshot.DeserializeObject<string>()), Errors.None);
                        }
                        else
                        {
                            handleAssetData(fileInfo, null, Errors.Unknown);
                        }
                    });
                }
                else
                {
                    handleAssetData(fileInfo, null, Errors.Unknown);
                }
            });
        }

        /// <summary>
        /// Each property builds its reference from CurrentVersionedRoot at the moment of access, so
        /// it follows whichever root was set last and needs that field to be non-null.
        /// </summary>
        private IDatabaseReference TimestampRef { get { return CurrentVersionedRoot.Child("timestamp"); } }
        private IDatabaseReference RootHashRef { get { return CurrentVersionedRoot.Child("rootHash"); } }
        private IDatabaseReference DirInfosRef { get { return CurrentVersionedRoot.Child("dirInfos"); } }
        private IDatabaseReference DirFilesRef { get { return CurrentVersionedRoot.Child("dirFiles"); } }
        private IDatabaseReference FileDataRef { get { return CurrentVersionedRoot.Child("fileData"); } }

        private IDatabaseReference CurrentVersionedRoot;

        /// <summary>
        /// Turns the version key stored in assets/liveVersion into a reference to
        /// assets/versions/&lt;key&gt;, then calls action(null) on success. With force false and a
        /// root already cached, it skips the read. An empty value is an error. A value that cannot
        /// be deserialized is an error only if no root was cached before; otherwise the cached root
        /// is kept and a warning is logged. A database error is passed through and leaves any
        /// cached root unchanged.
        /// </summary>
        private void UpdateVersionedRoot(bool force, Action<DatabaseError> action)
        {
            if (CurrentVersionedRoot == null || force)
            {
                LiveVersionRef.SingleValueChange((snapshot, error) => {
                    if (error == null)
                    {
                        try
                        {
                            var liveVersion = snapshot.DeserializeObject<string>();
                            if (string.IsNullOrEmpty(liveVersion))
                            {
                                action(new DatabaseError(DatabaseError.Codes.UNKNOWN_ERROR, "Empty asset versioning", "Empty asset versioning"));
                            }
                            else
                            {
                                CurrentVersionedRoot = VersionedAssetsRootRef(snapshot.DeserializeObject<string>());
                                action(null);
                            }
                        }
                        catch
                        {
                            if (CurrentVersionedRoot == null)
                            {
                                action(new DatabaseError(DatabaseError.Codes.UNKNOWN_ERROR, "Bad asset versioning", "Bad asset versioning"));
                            }
                            else
                            {
                                Debug.LogWarning("Could not update Ozobase assets version, but existing version ref exists");
                                action(null);
                            }
                        }
                    }
                    else
                    {
                        action(error);
                    }
                });
            }
            else
            {
                action(null);
            }
        }

        /// <summary>
        /// Stored under dirInfos/&lt;pushed key&gt;. path is the directory relative to the upload
        /// source, lower-cased, and crc covers that directory's file data and metadata in upload
        /// order.
        /// </summary>
        public struct DirInfo
        {
            public string path;
            public uint crc;
        }

        /// <summary>
        /// Explore, Fetch and GrabFileInfo report only None or Unknown.
        /// </summary>
        public enum Errors
        {
            None = 0,
            Permission,
            ExpiredToken,
            Unknown
        }

        public struct FileInfo
        {
            public string id;
            public string name;
            public string dir;
            public uint crc;
            public uint metaCrc;
            public Metadata metaData;
        }

        /// <summary>
        /// Filled by the caller's ParseMetadata, except size, which UploadDir overwrites with the
        /// file's byte length.
        /// </summary>
        public struct Metadata
        {
            public long subtype;
            public long character;
            public long size;
        }

        /// <summary>
        /// A class rather than a struct, so every pending GrabFileInfo callback decrements the one
        /// shared count.
        /// </summary>
        private class Counter
        {
            public int Count;
        }

        /// <summary>
        /// Reads one directory's file map, copies each entry's key into FileInfo.id and hands the
        /// result to the caller; the directory that brings the shared count to zero calls onFinish.
        /// An error sets the count to 0 and reports Unknown, and the Count &gt; 0 check then drops
        /// every later directory result.
        /// </summary>
        private void GrabFileInfo(string dirId, Action<FileInfo> handlFileInfo, Action<Errors> onFinish, Counter dirCounter)
        {
            DirFilesRef.Child(dirId).SingleValueChange((snapshot, error) => {
                if (dirCounter.Count > 0)
                {
                    if (error == null)
                    {
                        var fileInfos = JsonConvert.DeserializeObject<Dictionary<string, FileInfo>>(snapshot.JsonValue);
                        foreach (var entry in fileInfos)
                        {
                            var fileInfo = entry.Value;
                            fileInfo.id = entry.Key;
                            handlFileInfo(fileInfo);
                        }

                        if (--dirCounter.Count == 0)
                        {
                            if (onFinish != null)
                                onFinish(error != null ? Errors.Unknown : Errors.None);
                        }
                    }
                    else
                    {
                        dirCounter.Count = 0;
                        if (onFinish != null)
                            onFinish(Errors.Unknown);
                    }
                }
            });
        }

        /// <summary>
        /// Receives a file path and the text of its sibling .json file, and returns the Metadata
        /// stored with that file.
        /// </summary>
        public delegate Metadata ParseMetadata(string filePath, string metadataJson);

        /// <summary>
        /// If a file lacks its metadata, Upload reports the problem through onComplete before any
        /// database access. Otherwise onComplete gets null on success or an error message. Example:
        /// srcDir/robots/walk.png is uploaded with srcDir/robots/walk.json as its metadata. The
        /// scan skips walk.json itself, any file whose extension contains '$' (the header files
        /// WriteFileDescriptorInfo makes) and any name starting with '.'.
        /// </summary>
        public void Upload(string srcDir, uint crcFileMaxBlockSize, bool generateHdrFiles, ParseMetadata parseMetadata, Action<string> onComplete)
        {
            srcDir = Path.GetFullPath(srcDir);
            var filePaths = Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories);
            var dirFiles = new Dictionary<string, List<FilePair>>();
            foreach (var filePath in filePaths)
            {
                var ext = Path.GetExtension(filePath);
                if (ext != ".json" && !ext.Contains("$") && Path.GetFileName(filePath)[0] != '.')
                {
                    // The metadata path keeps the directory and base name and swaps only the
                    // extension, so a.png and a.txt in one folder both read a.json.
                    var metadataPath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath)) + ".json";

                    if (!File.Exists(metadataPath))
                    {
                        onComplete("No meta file found for " + filePath);
                        return;
                    }

                    var metadataJson = File.ReadAllText(metadataPath);

                    // Files are grouped by absolute directory, and each group becomes one dirInfos
                    // entry.
                    var directory = Path.GetDirectoryName(filePath);
                    if (!dirFiles.ContainsKey(directory))
                        dirFiles.Add(directory, new List<FilePair>());

                    dirFiles[directory].Add(new FilePair { FilePath = filePath, MetafileJson = metadataJson });
                }
            }

            // The current live key is read first, so the version it names can be deleted once the
            // new one is queued as live.
            LiveVersionRef.SingleValueChange((versionSnapshot, versionError) => {
                if (versionError == null)
                {
                    string prevVersionedRootKey = null;

                    try
                    {
                        // If this throws, prevVersionedRootKey stays null and no old version is
                        // deleted at the end.
                        prevVersionedRootKey = versionSnapshot.DeserializeObject<string>();
                    }
                    catch
                    {
                        Debug.LogWarning("No previous version, or version decode error");
                    }

                    // Passing null pushes a new unique key under assets/versions. This must happen
                    // before UploadDir, because DirInfosRef, DirFilesRef and FileDataRef all
                    // derive from CurrentVersionedRoot.
                    CurrentVersionedRoot = VersionedAssetsRootRef(null);

                    var writeQueue = new FirebaseWriteQueue();
                    var globalCrc = new Crc();
                    foreach (var kvp in dirFiles)
                    {
                        try
                        {
                            // Example: with srcDir /work/assets, /work/assets/robots becomes
                            // /robots, and files directly in srcDir get the empty path.
                            var dir = kvp.Key.Replace(srcDir, string.Empty);
                            // UploadDir only reads local files and queues writes, so exceptions
                            // here come from file reads or parseMetadata.
                            UploadDir(dir, kvp.Value, crcFileMaxBlockSize, globalCrc, generateHdrFiles, parseMetadata, writeQueue);
                        }
                        catch (Exception e)
                        {
                            // Nothing was written: later reads go back to the live version.
                            CurrentVersionedRoot = prevVersionedRootKey == null ? null : VersionedAssetsRootRef(prevVersionedRootKey);
                            onComplete(e.ToString());
                            return;
                        }
                    }

                    // These are queued after every file and directory write. liveVersion is
                    // pointed at the new key only after its content and hash. The previous version
                    // is removed last by writing JSON null to it.
                    writeQueue.Add(RootHashRef, JsonConvert.SerializeObject(globalCrc.Value), "Error uploading root hash");
                    writeQueue.Add(TimestampRef, ServerValue.TimestampJson, "Error uploading assets timestamp");
                    writeQueue.Add(LiveVersionRef, JsonConvert.SerializeObject(CurrentVersionedRoot.Key), "Error setting live version");

                    if (prevVersionedRootKey != null)
                    {
                        writeQueue.Add(VersionedAssetsRootRef(prevVersionedRootKey), "null", "Could not remove previous version!");
                    }

                    // onComplete receives null on success, or the code and details of the failing
                    // write.
                    writeQueue.Write(error => {
                        if (error == null)
                            onComplete(null);
                        else
                            onComplete(error.Code + ": " + error.Details);
                    });
                }
                else
                    onComplete(versionError.Message);
            });
        }

        /// <summary>
        /// Metadata text is read during the scan, so a missing metadata file stops Upload before
        /// anything is sent.
        /// </summary>
        private struct FilePair
        {
            public string FilePath;
            public string MetafileJson;
        }

        private static IDatabaseReference LiveVersionRef { get { return Account.DatabaseRoot.Child("assets/liveVersion"); } }

        /// <summary>
        /// A null or empty key yields a newly pushed child, which is how Upload allocates each
        /// version; any other key addresses that existing version node.
        /// </summary>
        private static IDatabaseReference VersionedAssetsRootRef(string guid) 
        {
            var versionedRootRef = Account.DatabaseRoot.Child("assets/versions");
            return string.IsNullOrEmpty(guid) ? versionedRootRef.Push() : versionedRootRef.Child(guid);
        }

        /// <summary>
        /// For one directory, queues each file's base64 data under fileData/&lt;new key&gt; and its
        /// FileInfo under dirFiles/&lt;dir key&gt;/&lt;same file key&gt;. The DirInfo under
        /// dirInfos/&lt;dir key&gt; is queued last. The dir key doubles as the dirFiles child name,
        /// which is how GrabFileInfo finds a directory's files from an Explore key. Each file's
        /// data, then its serialized metadata, feed both the directory CRC and the global CRC, so
        /// the same content in a different file order gives a different hash.
        /// </summary>
        private void UploadDir(string relativeDir, IEnumerable<FilePair> filePairs, uint crcFileMaxBlockSize, Crc globalCrc, bool generateHdrFiles, ParseMetadata parseMetadata, FirebaseWriteQueue writeQueue)
        {
            var dirCrc = new Crc();
            var dirInfoRef = DirInfosRef.Push();
            Debug.Log("key: " + dirInfoRef.Key);
            var filesRef = DirFilesRef.Child(dirInfoRef.Key);
            foreach (var filePair in filePairs)
            {
                var assetDataRef = FileDataRef.Push();
                var data = File.ReadAllBytes(filePair.FilePath);
                dirCrc.Update(data);
                globalCrc.Update(data);

                var metaData = parseMetadata(filePair.FilePath, filePair.MetafileJson);
                // size is set before serializing, so it is covered by both running CRCs and by
                // metaCrc.
                metaData.size = data.Length;
                var metaBytes = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(metaData));
                dirCrc.Update(metaBytes);
                globalCrc.Update(metaBytes);

                writeQueue.Add(assetDataRef, JsonConvert.SerializeObject(Convert.ToBase64String(data)), "Error uploading file data for " + filePair.FilePath);

                // The per-file crc comes from a separate block-wise pass over the file on disk,
                // not from the running CRCs above.
                var crcInfo = Crc.GetFileDescriptorInfo(filePair.FilePath, crcFileMaxBlockSize, (uint)data.Length);

                var fileInfo = new FileInfo
                {
                    id = assetDataRef.Key,
                    dir = relativeDir.ToLower(),
                    name = Path.GetFileNameWithoutExtension(filePair.FilePath).ToLower(),
                    crc = crcInfo.Crc,
                    metaCrc = Crc.ValueForBuffer(metaBytes),
                    metaData = metaData
                };
                writeQueue.Add(filesRef.Child(assetDataRef.Key), JsonConvert.SerializeObject(fileInfo), "Error uploading dir file info for " + filePair.FilePath);

                if (generateHdrFiles)
                {
                    WriteFileDescriptorInfo(filePair.FilePath, crcInfo);
                }
            }

            // Built after the loop so that dirCrc covers every file in the directory.
            var directoryInfo = new DirInfo { path = relativeDir.ToLower(), crc = dirCrc.Value };
            writeQueue.Add(dirInfoRef, JsonConvert.SerializeObject(directoryInfo), "Error uploading dir info for " + relativeDir);
        }

        /// <summary>
        /// Writes a 12-byte header beside the source file: Crc, LastValidBlockCrc and FilePosition
        /// as unsigned 32-bit values, least significant byte first. FileMode.Create replaces any
        /// earlier header. Example: walk.png gets walk.pn$, because the extension's last character
        /// becomes '$', and Upload's filter skips such files.
        /// </summary>
        private static void WriteFileDescriptorInfo(string filePath, Crc.FileDescriptorInfo info)
        {
            var hdrFilePath = new StringBuilder(Path.GetExtension(filePath));
            // A file with no extension gets the extension ".$", which Upload skips like any header.
            if (hdrFilePath.Length == 0)
                hdrFilePath.Append(".$");
            hdrFilePath[hdrFilePath.Length - 1] = '$';
            hdrFilePath = new StringBuilder(Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath)) + hdrFilePath);

            using (var stream = new FileStream(hdrFilePath.ToString(), FileMode.Create))
            {
                stream.WriteByte((byte)(info.Crc >> 0));
                stream.WriteByte((byte)(info.Crc >> 8));
                stream.WriteByte((byte)(info.Crc >> 16));
                stream.WriteByte((byte)(info.Crc >> 24));

                stream.WriteByte((byte)(info.LastValidBlockCrc >> 0));
                stream.WriteByte((byte)(info.LastValidBlockCrc >> 8));
                stream.WriteByte((byte)(info.LastValidBlockCrc >> 16));
                stream.WriteByte((byte)(info.LastValidBlockCrc >> 24));

                stream.WriteByte((byte)(info.FilePosition >> 0));
                stream.WriteByte((byte)(info.FilePosition >> 8));
                stream.WriteByte((byte)(info.FilePosition >> 16));
                stream.WriteByte((byte)(info.FilePosition >> 24));
            }
        }

        /// <summary>
        /// Running CRC over successive buffers. Update feeds the unfinalized value back into the
        /// shared CalculateCRC. Value applies finalCRC on read without changing the running state,
        /// so it can be read between updates.
        /// </summary>
        private class Crc
        {
            public Crc()
            {
            }

            public uint Value { get { return Inst.finalCRC(crc); } }

            public void Update(byte[] buffer)
            {
                crc = Inst.updateCRC(crc, buffer, 0, buffer.Length);
            }

            /// <summary>
            /// One-shot CRC of a single buffer, used for metaCrc.
            /// </summary>
            public static uint ValueForBuffer(byte[] buffer)
            {
                var inst = new Crc();
                inst.Update(buffer);
                return inst.Value;
            }

            private uint crc = CalculateCRC.kCRCSeed;
            private static CalculateCRC instance;

            public struct FileDescriptorInfo
            {
                public uint Crc;
                public uint LastValidBlockCrc;
                public uint FilePosition;
            }

            /// <summary>
            /// Splits the file into blocks of at most maxBlockSize bytes, rounding up: a 10000-byte
            /// file with 4096-byte blocks gives (10000 + 4095) / 4096 = 3 blocks. Both CRC fields
            /// carry the whole-file result, and FilePosition is the size the caller passed.
            /// </summary>
            public static FileDescriptorInfo GetFileDescriptorInfo(string filePath, uint maxBlockSize, uint fileSize)
            {
                using (var sourceFs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    uint[] blocks;
                    uint blocksCount = (uint)((sourceFs.Length + maxBlockSize - 1) / maxBlockSize);
                    var crc = Inst.calculateCRCFromFile(sourceFs, maxBlockSize, blocksCount, out blocks);

                    return new FileDescriptorInfo {Crc = crc, LastValidBlockCrc = crc, FilePosition = fileSize };
                }
            }

            /// <summary>
            /// Created and initialized on first use, then shared by every Crc object.
            /// </summary>
            private static CalculateCRC Inst
            {
                get
                {
                    if (instance == null)
                    {
                        instance = new CalculateCRC();
                        instance.Init();
                    }

                    return instance;
                }
            }
        }
    }
}
