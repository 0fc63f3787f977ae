/*
 * Command-line driver that yEnc-encodes one file into OUTDIR and then decodes what it wrote.
 * Without PARTSIZE it writes a single file; with PARTSIZE it writes numbered parts. The paths of
 * the encoded files are collected in a list, so decoding visits them in the order they were
 * written. Decoded output goes to OUTDIR/decoded. Any YEncException ends the run with its message
 * and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Valsatia.Encoders.yEnc;

namespace Example
{
    // Example FILE OUTDIR [PARTSIZE]: encodes FILE into OUTDIR, in one part or in parts,
    // then decodes every file it wrote into OUTDIR/decoded.
    class Program
    {
        static int Main(string[] args)
        {
            // FILE and OUTDIR are both required; PARTSIZE is optional and picks multi-part mode.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example FILE OUTDIR [PARTSIZE]");
                return 1;
            }
            string name = Path.GetFileName(args[0]);
            string decoded = Path.Combine(args[1], "decoded");
            List<string> written = new List<string>();
            try
            {
                // The decoded folder is created up front, and creating it also creates OUTDIR.
                Directory.CreateDirectory(decoded);
                YEncEncoder encoder = new YEncEncoder();
                if (args.Length < 3)
                {
                    written.Add(Path.Combine(args[1], name + ".yenc"));
                    encoder.EncodeToFile(args[0], written[0]);
                }
                else
                {
                    encoder.BeginMultiPart(args[0], int.Parse(args[2]));
                    // PartsDone ends the loop: each EncodePartToFile call writes the next part,
                    // and EndMultiPart follows the last one.
                    while (!encoder.PartsDone)
                    {
                        // Parts are named NAME.001.yenc, NAME.002.yenc and so on. The count before
                        // each Add gives the 1-based part number.
                        written.Add(Path.Combine(args[1], string.Format("{0}.{1:000}.yenc", name, written.Count + 1)));
                        encoder.EncodePartToFile(written[written.Count - 1]);
                    }
                    encoder.EndMultiPart();
                }

                YEncDecoder decoder = new YEncDecoder();
                foreach (string file in written)
                {
                    // Each file gets its own DecodeStart/DecodeFinish pair on one reused decoder,
                    // and its output lands in the decoded folder.
                    decoder.DecodeStart(file, decoded);
                    decoder.DecodeFinish();
                    Console.WriteLine("part {0}: {1} ({2} bytes)",
                        decoder.PartNumber, decoder.DestinationFile.FullName, decoder.OriginalSize);
                }
            }
            catch (YEncException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
