// Replacement for NationalInstruments.Tdms, the TDMS library that no package registry serves here.
// It holds only the members that ExportToLabView calls. Save writes one TDMS 2.0 segment: the
// lead-in, the metadata of the file, each group and each channel (with its raw data index), then
// the raw data of the channels in the order they were added.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.Tdms
{
    /// <summary>
    /// Values are the TDMS data type codes.
    /// </summary>
    public enum TdmsDataType : uint
    {
        U32 = 7,
        Float = 9
    }

    public class TdmsFileOptions
    {
    }

    public class TdmsChannel
    {
        internal readonly string Name;
        internal readonly TdmsDataType DataType;
        internal readonly MemoryStream Data = new MemoryStream();
        internal ulong Count;

        public TdmsChannel(string name, TdmsDataType dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public void AppendData<T>(T[] values) where T : unmanaged
        {
            Data.Write(MemoryMarshal.AsBytes(values.AsSpan()));
            Count += (ulong)values.Length;
        }
    }

    public class TdmsChannelGroup
    {
        internal readonly string Name;
        internal readonly List<TdmsChannel> Channels = new List<TdmsChannel>();

        public TdmsChannelGroup(string name)
        {
            Name = name;
        }

        public void AddChannel(TdmsChannel channel)
        {
            Channels.Add(channel);
        }
    }

    /// <summary>
    /// The file is created when the object is made; Save writes the groups and their channels.
    /// </summary>
    public class TdmsFile : IDisposable
    {
        const uint TocMetaData = 1 << 1, TocNewObjList = 1 << 2, TocRawData = 1 << 3;
        const uint NoRawData = 0xFFFFFFFF;

        readonly FileStream stream;
        readonly List<TdmsChannelGroup> groups = new List<TdmsChannelGroup>();

        public TdmsFile(string path, TdmsFileOptions options)
        {
            stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        }

        public void AddChannelGroup(TdmsChannelGroup group)
        {
            groups.Add(group);
        }

        public void Save()
        {
            var meta = new MemoryStream();
            var raw = new MemoryStream();
            var m = new BinaryWriter(meta);
            var objects = 1;
            foreach (var group in groups) objects += 1 + group.Channels.Count;
            m.Write((uint)objects);
            WriteObject(m, "/");
            foreach (var group in groups)
            {
                var groupPath = "/" + Quote(group.Name);
                WriteObject(m, groupPath);
                foreach (var channel in group.Channels)
                {
                    WriteString(m, groupPath + "/" + Quote(channel.Name));
                    m.Write(20u);
                    m.Write((uint)channel.DataType);
                    m.Write(1u);
                    m.Write(channel.Count);
                    m.Write(0u);
                    channel.Data.WriteTo(raw);
                }
            }
            m.Flush();

            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("TDSm"));
            w.Write(TocMetaData | TocNewObjList | TocRawData);
            w.Write(4713u);
            w.Write((ulong)(meta.Length + raw.Length));
            w.Write((ulong)meta.Length);
            meta.WriteTo(stream);
            raw.WriteTo(stream);
            stream.Flush();
        }

        public void Dispose()
        {
            stream.Dispose();
        }

        static string Quote(string name)
        {
            return "'" + name.Replace("'", "''") + "'";
        }

        static void WriteObject(BinaryWriter m, string path)
        {
            WriteString(m, path);
            m.Write(NoRawData);
            m.Write(0u);
        }

        static void WriteString(BinaryWriter m, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            m.Write((uint)bytes.Length);
            m.Write(bytes);
        }
    }
}
