// Aligns two or more one-sensor recordings and writes them as one CSV, the way a caller runs the
// exportation library:  dotnet run --project example -- out.csv a.bin b.bin c.bin
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Exportation;
using HID;

// The worker is only handed to the library calls; nothing here handles its progress or
// cancellation.
var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
var hidDevice = new HIDCom();
// args[0] is both the CSV path and the prefix of every intermediate file.
var output = args[0];
var copies = new List<string>();
var aligned = new List<string>();
var numberOfLines = new List<uint>();
var serials = new List<string>();
var gainOffsets = new List<SetParam.GAIN_OFFSET>();

// Input args[i] maps to index i - 1 in every list, so the lists stay parallel; with out.csv and
// two recordings the copies are out.csv.1.copy.bin and out.csv.2.copy.bin.
for (int i = 1; i < args.Length; i++)
{
    copies.Add(output + "." + i + ".copy.bin");
    aligned.Add(output + "." + i + ".aligned.bin");
    // The serial is the file name alone: a.bin gives a.
    serials.Add(Path.GetFileNameWithoutExtension(args[i]));
    // Gains of 1 with offsets left at 0.
    gainOffsets.Add(new SetParam.GAIN_OFFSET { ax_gain = 1, ay_gain = 1, az_gain = 1 });
    numberOfLines.Add(Synchronization.ExportCopy(false, 1, 0, args[i], copies[i - 1], hidDevice, worker));
    Console.WriteLine("ExportCopy " + args[i] + ": " + numberOfLines[i - 1]);
}

// Each step uses what the one before returned: the maximum counter goes to GetMaxOffset and
// TruncateFile, the offset to TruncateFile, which reads the copies and writes the aligned files
// that the merge reads.
uint maxCounter = Synchronization.GetTheMaxCounter(copies, worker);
Console.WriteLine("GetTheMaxCounter: " + maxCounter);
uint maxOffset = Synchronization.GetMaxOffset(copies, maxCounter, worker);
Console.WriteLine("GetMaxOffset: " + maxOffset);
Console.WriteLine("TruncateFile: " + Synchronization.TruncateFile(copies, maxOffset, aligned, hidDevice, maxCounter, 0, worker));
string merged = output + ".merged.bin";
Synchronization.BinariesMergingData(aligned, numberOfLines, merged, gainOffsets, worker);
Console.WriteLine("BinariesMergingData: " + merged);
Console.WriteLine("ExportToCSV.ExportMerged: \"" + ExportToCSV.ExportMerged(merged, output, gainOffsets, serials, worker, CultureInfo.InvariantCulture, ";") + "\"");
