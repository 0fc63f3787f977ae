/*
 * Encodes files into yEnc text and decodes yEnc text back into files, with a CRC-32 check on each
 * side. YEncEncoder reads a source FileStream in 8 KB blocks and adds 42 to each byte. It escapes
 * critical results with '=' and an added 64, wraps lines, and writes a "=ybegin" header, an
 * optional "=ypart" line and an "=yend" trailer to a file or a caller stream. YEncDecoder works in
 * two calls: DecodeStart finds the "=ybegin" line and reads name, size and part, then DecodeFinish
 * writes the decoded bytes and checks size and CRC against the "=yend" line. Both classes gate
 * construction on DLLGlobal.CheckDemo and report failures through YEncException with a
 * YEncExceptionType code.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;

namespace Valsatia.Encoders.yEnc
{
    /// <summary>
    /// Carries a YEncExceptionType, and the Message text comes from that type rather than from a
    /// string given to the base constructor.
    /// </summary>
    public class YEncException : Exception // YEnc exception base class
    {
        public YEncException(YEncExceptionType type)
        {
            m_Type = type;
            m_InnerException = null;
        }
        /// <summary>
        /// Passes a null message to the base and keeps its own copy of the inner exception, so
        /// Message still comes from the type switch below.
        /// </summary>
        public YEncException(YEncExceptionType type, Exception innerException)
            : base(null, innerException)
        {
            m_Type = type;
            m_InnerException = innerException;
        }

        public YEncExceptionType Value
        {
            get
            {
                return m_Type;
            }
        }
        /// <summary>
        /// Maps each listed YEncExceptionType to fixed text. Any other value, such as an integer
        /// cast to the enum, yields "Unknown error.".
        /// </summary>
        public override string Message
        {
            get
            {
                switch (m_Type)
                {
                    case YEncExceptionType.CouldNotOpenSourceFile:
                        return "Could not open source file.";
                    case YEncExceptionType.DestinationFileAllreadyExists:
                        return "Destination file allready exists.";
                    case YEncExceptionType.CouldNotCreateDestinationFile:
                        return "Could not create destination file.";
                    case YEncExceptionType.DestinationStreamNil:
                        return "Destination stream was nil.";
                    case YEncExceptionType.CouldNotFindYEncHeader:
                        return "Could not find yEnc header.";
                    case YEncExceptionType.CouldNotFindMultiPartHeader:
                        return "Could not find a multipart header in the multipart file.";
                    case YEncExceptionType.CRCChecksumMismatch:
                        return "CRC Checksum mismatch.";
                    case YEncExceptionType.DecodingHasNotStarted:
                        return "DecodeFinish was called before DecodeStart.";
                    case YEncExceptionType.FileSizeMismatch:
                        return "The size of the original file does not match with the decoded file size.";
                    case YEncExceptionType.CouldNotFindYEncTrailer:
                        return "Could not find yEnc trailer.";
                    case YEncExceptionType.UnknownInternalError:
                        return "Unknown internal error.";
                    default:
                        return "Unknown error.";
                }
            }
        }
        /// <summary>
        /// Declared without override or new, this hides Exception.InnerException. Callers typed as
        /// Exception reach the base property, which holds the same object given to the two-argument
        /// constructor.
        /// </summary>
        public Exception InnerException
        {
            get
            {
                if (m_InnerException == null)
                    return base.InnerException;
                else
                    return m_InnerException;
            }
        }

        private YEncExceptionType m_Type;
        private Exception m_InnerException;
    }
    /// <summary>
    /// Decodes one yEnc file or one part of one. State lives in fields: m_Buffer holds raw input,
    /// and ReadLine sets m_LineStart and m_LineLength to the current line, which the parse helpers
    /// and DecodeFinish read. DecodeStart must come before DecodeFinish, and a later DecodeStart
    /// closes the streams and resets the fields first.
    /// </summary>
    public class YEncDecoder
    {
        /// <summary>
        /// Size of the raw input buffer, and also the flush threshold for decoded output in
        /// DecodeFinish.
        /// </summary>
        const int BUFFER_SIZE = 32768;
        const int NEXT_TO_BUFFER_SIZE = 32767;
        /// <summary>
        /// Initialize does not touch m_Buffer, so the buffer allocated here is reused across
        /// decodes. The constructor throws LicenseException whenever DLLGlobal.CheckDemo returns
        /// false.
        /// </summary>
        public YEncDecoder()
        {
            Initialize();
            m_Buffer = new byte[BUFFER_SIZE];			// 1 line input buffer

            // Demo version stuff...
            if (!DLLGlobal.CheckDemo())
                throw new LicenseException(typeof(YEncDecoder), this, "The demo license for the yEnc component has expired");
        }

        /// <summary>
        /// Wraps both paths in FileInfo and DirectoryInfo and forwards to the overload below, so
        /// exceptions from either reach the caller.
        /// </summary>
        public void DecodeStart(string sourcePath, string destinationDirectoryPath)
        {
            try
            {
                DecodeStart(
                    new FileInfo(sourcePath),
                    new DirectoryInfo(destinationDirectoryPath));
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void DecodeStart(FileInfo source, DirectoryInfo destinationDirectory)
        {
            if (source == null)
                throw new NullReferenceException("Source file was nil.");
            if (destinationDirectory == null)
                throw new NullReferenceException("Destination directory was nil.");

            // On reuse, closes streams left open by the previous decode and clears all state,
            // including m_Multipart and the part number, before the new source is opened.
            if (m_ObjectHasBeenUsed)
                CleanUp();

            // The flags are set before the source is opened, so a failed open still leaves
            // m_DecodeStarted true.
            m_DecodeStarted = true;
            m_ObjectHasBeenUsed = true;
            try
            {
                m_SrcFile = source.OpenRead();
            }
            catch (Exception e)
            {
                throw new YEncException(YEncExceptionType.CouldNotOpenSourceFile, e);
            }
            // Reads line by line until one begins with "=ybegin", skipping anything before it,
            // such as message headers. Reaching end of input first closes the source and throws
            // CouldNotFindYEncHeader.
            ReadLine();
            while (!m_FileEOF && strncmp(m_Buffer, m_LineStart, m_LineLength, "=ybegin") != 0)
                ReadLine();
            if (m_FileEOF)
            {
                CloseFiles();
                throw new YEncException(YEncExceptionType.CouldNotFindYEncHeader);
            }
            // "name" is at the end of the ybegin definition so this
            // function should be called first, as well as "part".
            m_DestFileName = ParseForName();
            // Path.GetFileName strips any directory part, so "dir/sub/a.bin" becomes "a.bin" and
            // the output lands directly in destinationDirectory. An empty name, ".", ".." or a
            // missing name all fall back to "UnknownFile.dat".
            if (m_DestFileName != null)
                m_DestFileName = Path.GetFileName(m_DestFileName);
            if (m_DestFileName == null || m_DestFileName.Length == 0 ||
                m_DestFileName == "." || m_DestFileName == "..")
                m_DestFileName = "UnknownFile.dat";
            m_DestinationFile =
                new FileInfo(Path.Combine(destinationDirectory.FullName, m_DestFileName));
            // Both values come from the "=ybegin" line still in the buffer. An absent parameter
            // gives -1, so a missing part= leaves the decoder in single-part mode. Example:
            // "=ybegin part=2 line=128 size=500000 name=a.bin" gives size 500000 and part 2.
            m_OriginalSize = ParseForNumericParameter("size=");
            int part = (int)ParseForNumericParameter("part=");
            if (part != -1)
            {
                m_DestPartNumber = part;
                m_Multipart = true;
            }
        }

        /// <summary>
        /// Writes the decoded data of the current part to DestinationFile and checks it against the
        /// trailer. Multipart input opens the file without truncating, so parts decoded by separate
        /// calls fill their own byte ranges of one file. Single-part input creates or overwrites
        /// the file.
        /// </summary>
        public void DecodeFinish()
        {
            CRC32 crc32 = null;
            long offset = 0;
            long end = 0;
            byte[] outBuffer = new byte[BUFFER_SIZE];

            if (!m_DecodeStarted)
                throw new YEncException(YEncExceptionType.DecodingHasNotStarted);
            if (m_Multipart)
            {
                try
                {
                    m_DstFile = m_DestinationFile.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite);
                }
                catch (Exception e)
                {
                    throw new YEncException(YEncExceptionType.CouldNotCreateDestinationFile, e);
                }
                // The "=ypart" line gives 1-based, inclusive byte positions. Example: begin=1
                // end=384000 seeks to offset 0 and later expects 384000 bytes.
                while (!m_FileEOF && strncmp(m_Buffer, m_LineStart, m_LineLength, "=ypart") != 0)
                    ReadLine();
                if (m_FileEOF)
                {
                    CloseFiles();
                    throw new YEncException(YEncExceptionType.CouldNotFindMultiPartHeader);
                }
                offset = ParseForNumericParameter("begin=");
                end = ParseForNumericParameter("end=");
                m_DstFile.Position = offset - 1;
            }
            else
            {
                try
                {
                    m_DstFile = m_DestinationFile.Create();
                }
                catch (Exception e)
                {
                    throw new YEncException(YEncExceptionType.CouldNotCreateDestinationFile, e);
                }
            }
            // Moves past the "=ypart" or "=ybegin" line, so the loop starts at the first data
            // line.
            ReadLine();
            crc32 = new CRC32();
            // escaping holds the value to subtract: 42 ('*') for a plain byte and 106 ('j', which
            // is 42+64) for the byte after '='. Example: input byte 214 encodes as 214+42=256,
            // which wraps to 0 and is escaped to "=@". Decoding '@' gives 64-106, which wraps back
            // to 214.
            byte escaping = (byte)'*';
            // Every line up to "=yend" is treated as data. The empty line between CR and LF has
            // m_LineLength of -1 and adds nothing. An '=' emits nothing itself, and escaping is
            // not reset per line, so the escaped byte may sit on the next line.
            while (!m_FileEOF && strncmp(m_Buffer, m_LineStart, m_LineLength, "=yend") != 0)
            {
                // m_LineLength is the offset of the last character rather than a count, hence the
                // <= bound.
                for (int i = 0; i <= m_LineLength; i++)
                {
                    if (m_Buffer[m_LineStart + i] == '=')
                        escaping = (byte)'j';
                    else
                    {
                        outBuffer[m_OutBufferLength] = (byte)(m_Buffer[m_LineStart + i] - escaping);
                        m_OutBufferLength++;
                        // A full outBuffer is written and fed to the CRC before reuse, so the CRC
                        // covers exactly the bytes this call writes.
                        if (m_OutBufferLength == BUFFER_SIZE)
                        {
                            m_DstFile.Write(outBuffer, 0, m_OutBufferLength);
                            crc32.Update(outBuffer, m_OutBufferLength);
                            m_OutBufferLength = 0;
                        }
                        escaping = (byte)'*';
                    }
                }
                ReadLine();
            }
            if (m_OutBufferLength > 0)
            {
                m_DstFile.Write(outBuffer, 0, m_OutBufferLength);
                crc32.Update(outBuffer, m_OutBufferLength);
                m_OutBufferLength = 0;
            }
            // The length is taken before CloseFiles and includes the tail just written. For
            // multipart it is the whole file's length and is not used below.
            long fileLength = m_DstFile.Length;
            CloseFiles();
            // Unless input ended, the current line is the trailer. The files are already closed,
            // so no throw below leaves a stream open.
            if (!m_FileEOF && strncmp(m_Buffer, m_LineStart, m_LineLength, "=yend") == 0)
            {
                long size = ParseForNumericParameter("size=");
                if (m_Multipart)
                {
                    // A multipart part must match its own "=ypart" range. A single-part file must
                    // agree on three counts: header size, trailer size and bytes written.
                    if (end - offset + 1 != size)
                        throw new YEncException(YEncExceptionType.FileSizeMismatch);
                }
                else if ((m_OriginalSize != size) || (m_OriginalSize != fileLength))
                    throw new YEncException(YEncExceptionType.FileSizeMismatch);

                // If the yenc message has a pcrc32 then we want to use that checksum
                // instead of the crc32 value as it stands for the checksum of the part/file (as oppsed 
                // to the whole message).
                string crc = ParseForParameter("pcrc32=");
                if (crc == null)
                {
                    // If its not a multipart message then pcrc32=xxx will be null and crc32=xxx gives us the checksum
                    // for the file. 
                    crc = ParseForParameter("crc32=");
                }

                // Only the first 8 characters are parsed as hex. If neither parameter is present,
                // the CRC check is skipped. A search for "crc32=" would also match inside
                // "pcrc32=", which is why pcrc32 is tried first.
                if (crc != null && Convert.ToUInt32(crc.Substring(0, 8), 16) != crc32.Result)
                    throw new YEncException(YEncExceptionType.CRCChecksumMismatch);
            }
            else
                throw new YEncException(YEncExceptionType.CouldNotFindYEncTrailer);
        }
        /// <summary>
        /// The size from the "=ybegin" line: -1 when missing, 0 before any DecodeStart.
        /// </summary>
        public long OriginalSize
        {
            get
            {
                return m_OriginalSize;
            }
        }
        public bool Multipart
        {
            get
            {
                return m_Multipart;
            }
        }
        /// <summary>
        /// Stays 0 unless part= was found by the last DecodeStart.
        /// </summary>
        public int PartNumber
        {
            get
            {
                return m_DestPartNumber;
            }
        }
        /// <summary>
        /// DecodeStart sets this from the header name. The setter lets a caller redirect output
        /// between DecodeStart and DecodeFinish.
        /// </summary>
        public FileInfo DestinationFile
        {
            get
            {
                return m_DestinationFile;
            }
            set
            {
                m_DestinationFile = value;
            }
        }

        /// <summary>
        /// Resets every field except m_Buffer. Called by the constructor and by CleanUp.
        /// </summary>
        private void Initialize()		// perform initializations
        {
            m_BufferLength = 0;
            m_BufferPosition = 0;
            m_OutBufferLength = 0;
            m_LineStart = 0;
            m_LineLength = 0;
            m_OriginalSize = 0;
            m_FileEOF = false;
            m_DestFileName = null;
            m_DestPartNumber = 0;
            m_DstFile = null;
            m_SrcFile = null;
            m_DestinationFile = null;
            m_ObjectHasBeenUsed = false;
            m_DecodeStarted = false;
            m_Multipart = false;
        }
        private void CleanUp()
        {
            CloseFiles();
            Initialize();
        }
        /// <summary>
        /// Flushes the destination before closing it and nulls both references, so a second call
        /// does nothing.
        /// </summary>
        private void CloseFiles()
        {
            if (m_DstFile != null)
            {
                m_DstFile.Flush();
                m_DstFile.Close();
                m_DstFile = null;
            }
            if (m_SrcFile != null)
            {
                m_SrcFile.Close();
                m_SrcFile = null;
            }
        }
        /// <summary>
        /// Searches the unread bytes from m_BufferPosition for CR or LF. On a hit it records the
        /// line and moves past that one terminator. Because CR and LF each end a line, "AB\r\n"
        /// yields "AB" and then an empty line.
        /// </summary>
        private void ReadLine()		// read a full line and store position and size into m_LineStart & m_LineLength
        {						
            int nBytesToRead;

            for (int i = m_BufferPosition; i < m_BufferLength; i++)
                if ((m_Buffer[i] == '\n') || (m_Buffer[i] == '\r'))		// if end of line...
                {
                    m_LineStart = m_BufferPosition;
                    // Example: at position 0 with "AB\r", i is 2, so m_LineLength becomes 1 (the
                    // offset of 'B') and the next search starts at 3.
                    m_LineLength = i - 1 - m_BufferPosition;	// stores position and line size
                    m_BufferPosition = i + 1;
                    return;
                }
            // no end of line char found
            if (m_BufferPosition == 0 && m_BufferLength > 1024)
            {
                // With no terminator in more than 1024 bytes read from position 0, only the last
                // 1024 bytes are kept, so an overlong line loses its start.
                Array.Copy(
                    m_Buffer, m_BufferLength - 1024,
                    m_Buffer, 0,
                    1024);
                m_BufferLength = 1024;
            }
            else if (m_BufferPosition < m_BufferLength && m_BufferPosition != 0)
            {
                // Moves the unread partial line to the front of the buffer so the next read
                // appends to it. Otherwise the buffer is emptied.
                m_BufferLength = m_BufferLength - m_BufferPosition;
                Array.Copy(
                    m_Buffer, m_BufferPosition,
                    m_Buffer, 0,
                    m_BufferLength);
            }
            else
                m_BufferLength = 0;

            // Fills the rest of the buffer. A read of 0 bytes sets m_FileEOF without returning the
            // pending partial line. Otherwise the method recurses to search again, one level per
            // read until a terminator or end of input.
            m_BufferPosition = 0;
            nBytesToRead = BUFFER_SIZE - m_BufferLength;
            nBytesToRead = m_SrcFile.Read(m_Buffer, m_BufferLength, nBytesToRead);
            if (nBytesToRead == 0)
                m_FileEOF = true;
            else
            {
                m_BufferLength = m_BufferLength + nBytesToRead;
                ReadLine();
            }
        }

        // Returns position of string in byte array, case sensitive. -1 if not found.
        private int strnstrn(byte[] A, int startA, int lenA, string b)
        {
            // Returns the match offset relative to startA. Example: finding "part=" in "=ybegin
            // part=2" returns 8.
            byte[] B = Encoding.ASCII.GetBytes(b);
            int lenB = B.Length;
            for (int iA = 0; iA <= (lenA - lenB); iA++)
            {
                for (int iB = 0; iB < lenB; iB++)
                {
                    if (A[startA + iA + iB] != B[iB])
                        break;
                    else
                    {
                        if (iB == lenB - 1)
                            return iA;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns 0 when the first lenA bytes, decoded as ASCII, start with b, and 1 otherwise. A
        /// negative or short lenA returns 1 before any decoding, which is how empty lines are
        /// rejected.
        /// </summary>
        private int strncmp(byte[] A, int startA, int lenA, string b)
        {
            if (lenA < b.Length) // for safety's sake
                return 1;

            String temp = Encoding.ASCII.GetString(A, startA, lenA);
            if (!temp.StartsWith(b))
                return 1;
            else
                return 0;
        }
        /// <summary>
        /// Takes everything after "name=" to the end of the line and trims it, so names may contain
        /// spaces. This depends on the encoder writing name last. Example: "=ybegin line=128
        /// size=10 name=my file.bin " gives "my file.bin".
        /// </summary>
        private String ParseForName()					//	retrieves name parameter from the current line of m_buffer
        // [out]: stripped name, null if error
        {
            int nameLength;

            int newStart = strnstrn(m_Buffer, m_LineStart, m_LineLength, "name=");
            if (newStart == -1)
                return null;

            newStart += 5;
            nameLength = m_LineLength - newStart + 1;

            if (nameLength > 0)
                return Encoding.ASCII.GetString(m_Buffer, m_LineStart + newStart, nameLength).Trim();
            else
                return null;
        }
        /// <summary>
        /// The value runs from just after param to the next space or to the end of the line.
        /// Example: "=ypart begin=1 end=300" with "end=" gives "300".
        /// </summary>
        private String ParseForParameter(string param)
        {
            int lenParam;
            int start = strnstrn(m_Buffer, m_LineStart, m_LineLength, param);

            if (start == -1)
                return null;

            start += param.Length;
            lenParam = m_LineLength - start + 1;
            for (int i = start; i < m_LineLength; i++)
            {
                if (m_Buffer[m_LineStart + i] == ' ')
                {
                    lenParam = i - start;
                    break;
                }
            }
            if (lenParam <= 0)
                return null;

            return Encoding.ASCII.GetString(m_Buffer, m_LineStart + start, lenParam);
        }
        /// <summary>
        /// An absent parameter gives -1. Non-numeric text makes Convert.ToInt64 throw
        /// FormatException.
        /// </summary>
        private long ParseForNumericParameter(string param)
        {
            string paramValue = ParseForParameter(param);
            if (paramValue == null)
                return -1;
            else
                return Convert.ToInt64(paramValue);
        }

        private int m_BufferLength;
        private int m_BufferPosition;
        /// <summary>
        /// Although it is a field, only DecodeFinish uses it, and it is reset to 0 after every
        /// flush.
        /// </summary>
        private int m_OutBufferLength;
        private int m_LineStart;
        /// <summary>
        /// Offset of the current line's last character from m_LineStart; -1 for an empty line.
        /// </summary>
        private int m_LineLength;
        private long m_OriginalSize;
        private int m_DestPartNumber;
        private bool m_FileEOF;
        private string m_DestFileName;
        private FileStream m_DstFile;
        private Stream m_SrcFile;
        private byte[] m_Buffer;
        private FileInfo m_DestinationFile;
        private bool m_ObjectHasBeenUsed;
        private bool m_DecodeStarted;
        private bool m_Multipart;
    }
    /// <summary>
    /// Either encodes in one call with EncodeToFile or EncodeToStream, or runs BeginMultiPart, then
    /// EncodePartToFile or EncodePartToStream until PartsDone, then EndMultiPart. The source
    /// FileStream stays in m_SrcFile across parts, so each part continues reading where the
    /// previous one stopped.
    /// </summary>
    public class YEncEncoder
    {
        const int BUFFER_SIZE = 8192;
        /// <summary>
        /// Lines default to 128 output bytes. m_Multipart starts true but m_ExpectedParts starts at
        /// 0, so ProcessPart throws until BeginMultiPart sets a count.
        /// </summary>
        public YEncEncoder()
        {
            m_Multipart = true;
            m_ExpectedParts = 0;
            m_SourceFileSize = 0;
            m_PartsCompleted = 0;
            m_BytesDone = 0;
            m_LineLength = 128;
            m_DstFile = null;
            m_SrcFile = null;
            // Demo version stuff...
            if (!DLLGlobal.CheckDemo())
                throw new LicenseException(typeof(YEncEncoder), this, "The demo license for the yEnc component has expired");
        }
        public void EncodeToFile(string sourcePath, string destinationPath)
        {
            try
            {
                EncodeToFile(new FileInfo(sourcePath), new FileInfo(destinationPath));
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Refuses an existing destination. Encode opens the source and creates the file, and both
        /// are closed once encoding ends.
        /// </summary>
        public void EncodeToFile(FileInfo source, FileInfo destination)
        {
            if (destination == null)
                throw new NullReferenceException("Destination file is nil.");
            if (destination.Exists)
                throw new YEncException(YEncExceptionType.DestinationFileAllreadyExists);
            try
            {
                Encode(source, destination, null);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void EncodeToStream(string sourcePath, Stream destination)
        {
            try
            {
                EncodeToStream(new FileInfo(sourcePath), destination);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Clears m_DstFile, so the CloseFiles at the end of encoding closes only the source and
        /// the caller's stream stays open.
        /// </summary>
        public void EncodeToStream(FileInfo source, Stream destination)
        {
            if (destination == null)
                throw new NullReferenceException("Destination file is nil.");
            try
            {
                m_DstFile = null;
                Encode(source, null, destination);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void BeginMultiPart(string sourcePath, int partSize)
        {
            try
            {
                BeginMultiPart(
                    new FileInfo(sourcePath),
                    partSize);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Part count is rounded up. Example: 1000 bytes in 300-byte parts gives 1000/300 = 3, and
        /// since 900 &lt; 1000 the count becomes 4. A partSize of 0 throws DivideByZeroException,
        /// and an empty file yields 0 parts.
        /// </summary>
        public void BeginMultiPart(FileInfo source, int partSize)
        {
            try
            {
                EncodeBegin(source);
                m_PartSize = partSize;
                m_Multipart = true;
                m_ExpectedParts = (int)(m_SourceFileSize / partSize);
                // if there is a remainder we want to allocate an extra part for that...
                if ((m_ExpectedParts * partSize) < m_SourceFileSize)
                    m_ExpectedParts++;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Needed after the last part of a run with more than one part, since those parts leave the
        /// source open.
        /// </summary>
        public void EndMultiPart()
        {
            CloseFiles();
        }
        public void EncodePartToFile(string destinationPath)
        {
            try
            {
                EncodePartToFile(new FileInfo(destinationPath));
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Refuses an existing file, then creates and writes the next part into it.
        /// </summary>
        public void EncodePartToFile(FileInfo destination)
        {
            if (destination == null)
                throw new NullReferenceException("Destination file is nil.");
            if (destination.Exists)
                throw new YEncException(YEncExceptionType.DestinationFileAllreadyExists);

            try
            {
                ProcessPart(destination, null);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void EncodePartToStream(Stream destination)
        {
            if (destination == null)
                throw new NullReferenceException("Destination file is nil.");

            try
            {
                ProcessPart(null, destination);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// True outside multipart mode, for example after EncodeToFile, or once every expected part
        /// has been written.
        /// </summary>
        public bool PartsDone
        {
            get
            {
                return ((!m_Multipart) || (m_PartsCompleted >= m_ExpectedParts));
            }
        }
        /// <summary>
        /// Output bytes per line before a CRLF. It also appears as line= in the header, and the
        /// value is not checked.
        /// </summary>
        public int LineLength
        {
            get
            {
                return m_LineLength;
            }
            set
            {
                m_LineLength = value;
            }
        }
        /// <summary>
        /// Closes streams left open, such as a source whose multipart run never reached
        /// EndMultiPart.
        /// </summary>
        ~YEncEncoder()
        {
            CloseFiles();
        }
        /// <summary>
        /// Writes "=yend size=N part=P pcrc32=xxxxxxxx \r\n" for multipart, or "=yend size=N
        /// crc32=xxxxxxxx \r\n" otherwise, and returns the byte count. The " p" runs into "crc32="
        /// to form "pcrc32=", which the decoder prefers.
        /// </summary>
        private int CreateYEncTrailer(byte[] outBuffer, int startIndex, long partSize, int multiPart, uint crc)
        {
            byte[] strBytes;
            int outIndex = startIndex;

            // "=yend size="
            Encoding.ASCII.GetBytes("=yend size=").CopyTo(outBuffer, outIndex);
            outIndex += 11;
            strBytes = Encoding.ASCII.GetBytes(partSize.ToString());
            strBytes.CopyTo(outBuffer, outIndex);
            outIndex += strBytes.Length;
            if (multiPart > 0)
            {
                Encoding.ASCII.GetBytes(" part=").CopyTo(outBuffer, outIndex);
                outIndex += 6;				// " part="
                strBytes = Encoding.ASCII.GetBytes(multiPart.ToString());
                strBytes.CopyTo(outBuffer, outIndex);
                outIndex += strBytes.Length;
                Encoding.ASCII.GetBytes(" p").CopyTo(outBuffer, outIndex);
                outIndex += 2;				// " p"
            }
            else
            {
                Encoding.ASCII.GetBytes(" ").CopyTo(outBuffer, outIndex);
                outIndex += 1;
            }
            Encoding.ASCII.GetBytes("crc32=").CopyTo(outBuffer, outIndex);
            outIndex += 6;				// "crc32="
            // Prefixes zeros and keeps the last 8 lowercase hex digits. Example: 0x1A2B becomes
            // "00001a2b".
            string crcText = "00000000" + Convert.ToString(crc, 16);
            crcText = crcText.Substring(crcText.Length - 8, 8);
            Encoding.ASCII.GetBytes(crcText).CopyTo(outBuffer, outIndex);
            outIndex += 8;				// crc32
            Encoding.ASCII.GetBytes(" \r\n").CopyTo(outBuffer, outIndex);
            outIndex += 3;				// space + CRLF
            return outIndex - startIndex;
        }
        /// <summary>
        /// Writes "=ypart begin=B end=E\r\n" with 1-based, inclusive positions and returns the byte
        /// count.
        /// </summary>
        private int CreateYEncMultipartHeader(byte[] outBuffer, int startIndex, long begin, long end)
        {
            byte[] strBytes;
            int outIndex = startIndex;

            // "=ypart begin="
            Encoding.ASCII.GetBytes("=ypart begin=").CopyTo(outBuffer, outIndex);
            outIndex += 13;
            strBytes = Encoding.ASCII.GetBytes(begin.ToString());
            strBytes.CopyTo(outBuffer, outIndex);
            outIndex += strBytes.Length;
            Encoding.ASCII.GetBytes(" end=").CopyTo(outBuffer, outIndex);
            outIndex += 5;	// " end="
            strBytes = Encoding.ASCII.GetBytes(end.ToString());
            strBytes.CopyTo(outBuffer, outIndex);
            outIndex += strBytes.Length;

            Encoding.ASCII.GetBytes("\r\n").CopyTo(outBuffer, outIndex);
            outIndex += 2;	// CRLF

            return outIndex - startIndex;
        }
        /// <summary>
        /// Writes "=ybegin[ part=N] line=L size=S name=F \r\n" with name last, because the decoder
        /// reads the name to the end of the line and trims the trailing space.
        /// </summary>
        private int CreateYEncHeader(byte[] outBuffer, int startIndex, int partNo)
        {
            byte[] strBytes;
            int outIndex = startIndex;

            Encoding.ASCII.GetBytes("=ybegin").CopyTo(outBuffer, outIndex);
            outIndex += 7;	// "=ybegin"
            if (partNo > 0)
            {
                Encoding.ASCII.GetBytes(" part=").CopyTo(outBuffer, outIndex);
                outIndex += 6;	// " part="
                strBytes = Encoding.ASCII.GetBytes(partNo.ToString());
                strBytes.CopyTo(outBuffer, outIndex);
                outIndex += strBytes.Length;
            }
            Encoding.ASCII.GetBytes(" line=").CopyTo(outBuffer, outIndex);
            outIndex += 6;	// " line="
            strBytes = Encoding.ASCII.GetBytes(m_LineLength.ToString());
            strBytes.CopyTo(outBuffer, outIndex);
            outIndex += strBytes.Length;
            Encoding.ASCII.GetBytes(" size=").CopyTo(outBuffer, outIndex);
            outIndex += 6;	// " size="
            strBytes = Encoding.ASCII.GetBytes(m_SourceFileSize.ToString());
            strBytes.CopyTo(outBuffer, outIndex);
            outIndex += strBytes.Length;
            Encoding.ASCII.GetBytes(" name=").CopyTo(outBuffer, outIndex);
            outIndex += 6;	// " name="
            strBytes = Encoding.ASCII.GetBytes(m_SourceFileName);
            strBytes.CopyTo(outBuffer, outIndex);
            outIndex += strBytes.Length;
            Encoding.ASCII.GetBytes(" \r\n").CopyTo(outBuffer, outIndex);
            outIndex += 3;	// space + CRLF

            return outIndex - startIndex;
        }
        /// <summary>
        /// When given a FileInfo, creates the part file and writes to it instead of writerObject.
        /// If creation fails, both streams are closed, including the source, which ends the run.
        /// With exactly one expected part, the single-part format is used, and it also closes the
        /// source.
        /// </summary>
        private void ProcessPart(FileInfo destination, Stream writerObject)
        {
            if (!m_Multipart || (m_PartsCompleted == m_ExpectedParts))
                throw new YEncException(YEncExceptionType.UnknownInternalError);
            if (destination != null)
            {
                try
                {
                    m_DstFile = destination.Create();
                    writerObject = m_DstFile;
                }
                catch (Exception e)
                {
                    CloseFiles();
                    m_DstFile = null;
                    throw new YEncException(YEncExceptionType.CouldNotCreateDestinationFile, e);
                }
            }
            try
            {
                if (m_ExpectedParts == 1)
                    EncodeIntoSinglePart(writerObject);
                else
                    EncodeIntoMultiPart(writerObject);
                // The counter advances only after the part is fully written, and it sets the part
                // number of the next call.
                m_PartsCompleted++;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        private void CloseFiles()
        {
            if (m_DstFile != null)
            {
                m_DstFile.Flush();
                m_DstFile.Close();
                m_DstFile = null;
            }
            if (m_SrcFile != null)
            {
                m_SrcFile.Close();
                m_SrcFile = null;
            }
        }
        /// <summary>
        /// Resets the part counters and opens the source. m_Multipart is set false here and
        /// BeginMultiPart sets it back to true afterwards. The length is read once and drives both
        /// the header size= and the part arithmetic.
        /// </summary>
        private void EncodeBegin(FileInfo source)
        {
            m_Multipart = false;
            m_ExpectedParts = 0;
            m_PartsCompleted = 0;
            m_BytesDone = 0;
            if (source == null)
                throw new NullReferenceException("Source file was nil.");
            m_SourceFileName = source.Name;
            try
            {
                m_SrcFile = source.OpenRead();
            }
            catch (Exception e)
            {
                throw new YEncException(YEncExceptionType.CouldNotOpenSourceFile, e);
            }
            m_SourceFileSize = m_SrcFile.Length;
        }
        /// <summary>
        /// Writes the next part: a header with its part number, the "=ypart" range, the data, and a
        /// trailer with this part's size and a pcrc32 over only this part's bytes.
        /// </summary>
        private void EncodeIntoMultiPart(Stream writer)
        {
            int readCount;
            int outBufferIndex = 0;
            int lineLength = 0;
            byte[] outbuffer = new byte[BUFFER_SIZE + 100];	// 8KB for buffer, 100B for escaping + trailers
            byte[] buffer = new byte[BUFFER_SIZE];
            byte o;
            int partSize;
            int bytesRead = 0;
            CRC32 crc32 = new CRC32();

            // compute size of current part
            if ((m_BytesDone + m_PartSize) > m_SourceFileSize)
            {	// if the part to be allocated is too big...
                // Example: 1000 bytes in 300-byte parts. The fourth call has m_BytesDone 900, so
                // partSize is 100 and the range is 901..1000.
                partSize = (int)(m_SourceFileSize - m_BytesDone);
            }
            else
                partSize = m_PartSize;

            outBufferIndex += CreateYEncHeader(outbuffer, outBufferIndex, m_PartsCompleted + 1);
            outBufferIndex += CreateYEncMultipartHeader(outbuffer, outBufferIndex, m_BytesDone + 1, m_BytesDone + partSize);

            // Reads blocks of up to 8192 bytes, capped by what remains of m_PartSize, and stops on
            // a short read. Example: m_PartSize 20000 reads 8192, 8192, then 3616. At an exact
            // multiple, the last read asks for 0 bytes and returns 0.
            readCount = BUFFER_SIZE;
            while (readCount == BUFFER_SIZE)
            {
                if (m_PartSize < (bytesRead + readCount))
                {
                    readCount = m_PartSize - bytesRead;
                }
                // The cap stops reading at the part boundary, leaving the source positioned at the
                // start of the next part.
                readCount = m_SrcFile.Read(buffer, 0, readCount);
                bytesRead = bytesRead + readCount;
                if (readCount > 0)
                    crc32.Update(buffer, readCount);

                for (int i = 0; i < readCount; i++)
                {
                    // Adds 42 modulo 256. A result of NUL, LF, CR, '=', tab or '.' is written as
                    // '=' followed by the value plus 64. Example: 214+42 wraps to 0 and is written
                    // as "=@".
                    o = (byte)(buffer[i] + 42);
                    if (o == 0 || o == 10 || o == 13 || o == 61 || o == 9 || o == 0x2E) // add help for dots here
                    {
                        outbuffer[outBufferIndex] = 61;
                        outbuffer[outBufferIndex + 1] = (byte)(o + 64);
                        outBufferIndex += 2;
                        lineLength += 2;
                    }
                    else
                    {
                        outbuffer[outBufferIndex] = o;
                        lineLength++;
                        outBufferIndex++;
                    }
                    // Flushes at 8192 bytes. The 100 spare bytes absorb the escape pair and CRLF
                    // that can land past that mark before the check runs.
                    if (outBufferIndex >= BUFFER_SIZE)
                    {
                        writer.Write(outbuffer, 0, outBufferIndex);
                        outBufferIndex = 0;
                    }
                    // lineLength counts output bytes including escapes, so an escape pair arriving
                    // at 127 of 128 makes a 129-byte line.
                    if (lineLength >= m_LineLength)
                    {
                        outbuffer[outBufferIndex] = 13;
                        outbuffer[outBufferIndex + 1] = 10;
                        lineLength = 0;
                        outBufferIndex += 2;
                    }
                }
            }
            // Ends a partial last line with CRLF so the trailer starts on its own line.
            if (lineLength > 0)
            {
                outbuffer[outBufferIndex] = 13;
                outbuffer[outBufferIndex + 1] = 10;
                outBufferIndex += 2;
            }
            if (outBufferIndex > 0)
            {
                writer.Write(outbuffer, 0, outBufferIndex);
                outBufferIndex = 0;
            }
            // do it once more to insert the trailer
            outBufferIndex += CreateYEncTrailer(outbuffer, outBufferIndex, partSize, m_PartsCompleted + 1, crc32.Result);
            if (outBufferIndex > 0)
            {
                writer.Write(outbuffer, 0, outBufferIndex);
            }

            // close the part file when the part was written to a file
            if (m_DstFile != null)
            {
                // Closes only a part file created by EncodePartToFile. The source stays open for
                // the next part, and a caller's stream is left to the caller.
                m_DstFile.Flush();
                m_DstFile.Close();
                m_DstFile = null;
            }
            m_BytesDone += m_PartSize;
        }
        /// <summary>
        /// Encodes the rest of the source as one part: a header without part=, and a trailer with
        /// the full source size and crc32=. It then closes the source and any destination
        /// FileStream.
        /// </summary>
        private void EncodeIntoSinglePart(Stream writer)
        {
            int readCount;
            int outBufferIndex = 0;
            int lineLength = 0;
            byte[] buffer = new byte[BUFFER_SIZE];
            byte[] outbuffer = new byte[BUFFER_SIZE + 100];	// 8KB for buffer, 100B for escaping + trailers
            byte o;
            CRC32 crc32 = new CRC32();

            outBufferIndex += CreateYEncHeader(outbuffer, outBufferIndex, 0);

            readCount = BUFFER_SIZE;
            // Keeps reading while blocks come back full. A file of exactly 16384 bytes needs a
            // third read, which returns 0.
            while (readCount == BUFFER_SIZE)
            {
                readCount = m_SrcFile.Read(buffer, 0, readCount);
                if (readCount > 0)
                    crc32.Update(buffer, readCount);
                
                for (int i = 0; i < readCount; i++)
                {
                    o = (byte)(buffer[i] + 42);
                    if (o == 0 || o == 10 || o == 13 || o == 61 || o == 9 || o == 0x2E) // add help for dots here
                    {
                        outbuffer[outBufferIndex] = 61;	// equal sign
                        outbuffer[outBufferIndex + 1] = (byte)(o + 64);
                        outBufferIndex += 2;
                        lineLength += 2;
                    }
                    else
                    {
                        outbuffer[outBufferIndex] = o;
                        lineLength++;
                        outBufferIndex++;
                    }
                    if (outBufferIndex >= BUFFER_SIZE)
                    {
                        writer.Write(outbuffer, 0, outBufferIndex);
                        outBufferIndex = 0;
                    }
                    if (lineLength >= m_LineLength)		// a CRLF should be inserted now
                    {
                        outbuffer[outBufferIndex] = 13;
                        outbuffer[outBufferIndex + 1] = 10;
                        lineLength = 0;
                        outBufferIndex += 2;
                    }
                }
            }
            if (lineLength > 0)		// last line doesn't have a lineending, lets put it to satisfy rfc
            {
                outbuffer[outBufferIndex] = 13;
                outbuffer[outBufferIndex + 1] = 10;
                outBufferIndex += 2;
            }
            if (outBufferIndex > 0)
            {
                writer.Write(outbuffer, 0, outBufferIndex);
                outBufferIndex = 0;
            }
            // The trailer size is the length captured in EncodeBegin, not a count of bytes read.
            outBufferIndex += CreateYEncTrailer(outbuffer, outBufferIndex, m_SourceFileSize, 0, crc32.Result);
            if (outBufferIndex > 0)
                writer.Write(outbuffer, 0, outBufferIndex);

            CloseFiles();
        }
        /// <summary>
        /// Serves EncodeToFile and EncodeToStream. Any failure closes both FileStreams before the
        /// exception is rethrown.
        /// </summary>
        private void Encode(FileInfo source, FileInfo destination, Stream writerObject)
        {
            // when writing to file, we need to :
            // create it
            // open a stream and assign stream pointer to that stream
            // close all but writer objectname

            try
            {
                EncodeBegin(source);
                if (destination != null)
                {
                    try
                    {
                        m_DstFile = destination.Create();
                        writerObject = m_DstFile;
                    }
                    catch (Exception e)
                    {
                        CloseFiles();
                        m_DstFile = null;
                        throw new YEncException(YEncExceptionType.CouldNotCreateDestinationFile, e);
                    }
                }
                EncodeIntoSinglePart(writerObject);
            }
            catch (Exception e)
            {
                CloseFiles();
                throw e;
            }
        }
        private int m_PartSize;
        private bool m_Multipart;
        private int m_ExpectedParts;
        private long m_SourceFileSize;
        private int m_PartsCompleted;
        /// <summary>
        /// Source bytes already assigned to earlier parts, so the next part's 1-based begin is
        /// m_BytesDone + 1.
        /// </summary>
        private long m_BytesDone;
        private int m_LineLength;
        private string m_SourceFileName;
        private FileStream m_SrcFile;
        private FileStream m_DstFile;
    }
    /// <summary>
    /// Table-driven reflected CRC-32 with polynomial 0xEDB88320, an all-ones start and a final
    /// complement. This is the variant yEnc and zip use; the check value for "123456789" is
    /// 0xCBF43926. Update can be called repeatedly on pieces of data, and nothing resets the
    /// running value, so each checksum needs a new instance.
    /// </summary>
    internal class CRC32
    {
        private const int BUFFER_SIZE = 1024;
        public CRC32()
        {
            crc32Result = 0xFFFFFFFF;
            uint dwPolynomial = 0xEDB88320;
            uint i, j;
            crc32Table = new uint[256];

            uint dwCrc;
            // Builds one entry per byte value by shifting it right eight times, XORing in the
            // polynomial whenever the bit shifted out is 1. Example: entry 1 becomes 0x77073096.
            for (i = 0; i < 256; i++)
            {
                dwCrc = i;
                for (j = 8; j > 0; j--)
                {
                    if ((dwCrc & 1) == 1)
                        dwCrc = (dwCrc >> 1) ^ dwPolynomial;
                    else
                        dwCrc >>= 1;
                }
                crc32Table[i] = dwCrc;
            }
        }
        public void Update(byte[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
                crc32Result = (crc32Result >> 8) ^ crc32Table[buffer[i] ^ (crc32Result & 0x000000FF)];
        }
        /// <summary>
        /// Complements the value without changing state, so it can be read between updates.
        /// </summary>
        public uint Result
        {
            get
            {
                return ~crc32Result;
            }
        }
        /// <summary>
        /// Reads the stream from its current position to the end, adds it to any data already fed,
        /// and returns the complemented value.
        /// </summary>
        public uint GetCrc32(Stream stream)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            int read = stream.Read(buffer, 0, BUFFER_SIZE);
            while (read > 0)
            {
                Update(buffer, read);
                read = stream.Read(buffer, 0, BUFFER_SIZE);
            }
            return ~crc32Result;
        }

        private uint[] crc32Table;
        private uint crc32Result;
    }
    /// <summary>
    /// CheckDemo counts process starts per assembly version in the current user's registry and
    /// returns true while the count is at most 250. The registry is touched only on the first call
    /// in a process, since RunCount is nonzero afterwards. One process therefore counts once,
    /// however many encoders and decoders it constructs.
    /// </summary>
    internal class DLLGlobal
    {
        private static int RunCount = 0;

        internal static bool CheckDemo()
        {
            if (RunCount == 0)
            {
                Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;
                Microsoft.Win32.RegistryKey stateKey;
                Microsoft.Win32.RegistryKey softwareKey = currentUser.OpenSubKey("Software", true);

                stateKey = softwareKey.CreateSubKey("DState");
                Microsoft.Win32.RegistryKey componentKey = stateKey.CreateSubKey("Comp1");
                string str_ver1 = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // The stored count is read and incremented, and a stored version that differs from
                // the running assembly's restarts it at 1. Example: a stored 250 with the same
                // version gives 251, so CheckDemo returns false and both constructors throw
                // LicenseException.
                RunCount = (int)componentKey.GetValue("Value", 0);
                RunCount++;
                if (str_ver1 != (string)componentKey.GetValue("Version", ""))
                    RunCount = 1;
                componentKey.SetValue("Value", RunCount);
                componentKey.SetValue("Version", str_ver1);
                componentKey.Close();
                stateKey.Close();
                softwareKey.Close();
                currentUser.Close();
            }
            return (RunCount <= 250);
        }
    }
    /// <summary>
    /// Codes carried by YEncException.Value. Each one has its own text in YEncException.Message.
    /// </summary>
    public enum YEncExceptionType
    {
        CouldNotOpenSourceFile			= -1002,
        DestinationFileAllreadyExists	= -1007,
        CouldNotCreateDestinationFile	= -1602,
        DestinationStreamNil			= -1803,
        CouldNotFindYEncHeader			= -10001,
        CouldNotFindMultiPartHeader		= -10002,
        CRCChecksumMismatch				= -10011,
        DecodingHasNotStarted			= -10016,
        FileSizeMismatch				= -10018,
        CouldNotFindYEncTrailer			= -10021,
        UnknownInternalError			= -10100
    }
}
