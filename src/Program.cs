/*
 * Converts gzip-compressed web access logs in the working directory into plain per-month log
 * files, leaving out lines from a fixed set of hosts. Main goes through the archives in sorted
 * order and decompresses each one through GZipStream. ReadLine then pulls out one record at a
 * time, parsing fields byte by byte through BufferedBinaryReader so that the exact raw bytes of
 * each line are kept. Lines that pass the host filter go to ALWriter, which keeps one append-mode
 * stream per year and month open for the whole run. Each archive is deleted only after its lines
 * have been flushed, and the writer is closed once at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace alogconv
{
    class Program
    {
        static void Main(string[] args)
        {
            // Hosts are compared as raw ASCII bytes against the first field of each line, so a
            // match must be exact in length and case, and a name entry never matches a line logged
            // by address or the reverse.
            byte[][] DenyHosts = new byte[][] { Encoding.ASCII.GetBytes("host-203-0-113-29.ftth.provider.example"),
                                                Encoding.ASCII.GetBytes("net-203-0-113-29.ap.isp.example"),
                                                Encoding.ASCII.GetBytes("203.0.113.29")};

            // One writer spans all archives, so lines for the same month from different archives
            // go to the same open stream.
            ALWriter alWriter = new ALWriter();

            string[] filenames = FindGZipFiles();

            foreach (String filename in filenames)
            {
                Console.Out.WriteLine(filename + " processing...");

                FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);

                SkipGZipHeader(fileStream);

                GZipStream gzipStream = new GZipStream(fileStream, CompressionMode.Decompress);

                BufferedBinaryReader binReader = new BufferedBinaryReader(gzipStream);

                LineData line = new LineData();
                // ReadLine refills the same struct on each pass and returns false only when the
                // decompressed stream ends. It drops malformed lines internally, so every line
                // reaching this body has host, year, month and text set.
                while (ReadLine(ref line, binReader))
                {
                    Boolean isDeny = false;
                    foreach (byte[] host in DenyHosts)
                    {
                        // The assignment inside the condition leaves isDeny true when the loop
                        // breaks on a match, and false after the last mismatch.
                        if (isDeny = Compare(line.host, host))
                        {
                            break;
                        }
                    }

                    if (!isDeny)
                    {
                        alWriter.Write(line);
                    }
                }

                // Closing the BinaryReader also closes the streams beneath it, so the two Close
                // calls that follow act on streams that are already closed and have no further
                // effect.
                binReader.Close();

                gzipStream.Close();

                fileStream.Close();

                // The output streams are flushed before the archive is deleted, so an exception in
                // a later archive cannot lose entries from archives already deleted.
                alWriter.Flush();

                File.Delete(filename);

                Console.Out.WriteLine(filename + " finished.");
            }

            alWriter.Close();
        }

        /// <summary>
        /// Byte-wise equality: differing lengths return false at once, otherwise the first
        /// differing byte decides; two empty arrays compare equal.
        /// </summary>
        private static Boolean Compare(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// One parsed record: text holds every byte read for the line, including its trailing
        /// newline, host holds the bytes before the first space, and year and month are decoded
        /// from the timestamp.
        /// </summary>
        private struct LineData
        {
            public byte[] text, host;
            public int year, month;
        }

        /// <summary>
        /// Wraps a BinaryReader and records every byte it hands out, so the parser can skip fields
        /// and still get the untouched line back through GetBuffer; Refresh discards the record
        /// without copying it.
        /// </summary>
        private class BufferedBinaryReader
        {
            private BinaryReader reader;
            private const int bufferSize = 1024;
            private byte[] buffer = new byte[bufferSize];
            private int offset;

            public BufferedBinaryReader(Stream input)
            {
                reader = new BinaryReader(input);
            }

            public void Close()
            {
                reader.Close();
            }

            public byte ReadByte()
            {
                // The record buffer doubles when full, for example from 1024 to 2048 on the 1025th
                // byte since the last Refresh, so lines of any length are kept whole; it never
                // shrinks.
                if (offset >= buffer.Length)
                {
                    Array.Resize(ref buffer, buffer.Length * 2);
                }
                // BinaryReader.ReadByte throws EndOfStreamException at the end of input, and
                // ReadLine relies on that exception to stop.
                return buffer[offset++] = reader.ReadByte();
            }

            /// <summary>
            /// Reads the bytes one at a time so each one is also recorded; a count of zero or less
            /// reads nothing.
            /// </summary>
            public void ReadBytes(Int32 count)
            {
                for (int i = 0; i < count; i++)
                {
                    ReadByte();
                }
            }

            public byte[] GetBuffer()
            {
                // Copies exactly offset bytes and then resets, so the returned array stays
                // separate from the internal buffer that is reused for the next line.
                byte[] newBuffer = new byte[offset];
                Array.Copy(buffer, newBuffer, offset);
                Refresh();
                return newBuffer;
            }

            public void Refresh()
            {
                offset = 0;
            }
        }

        private class ALWriter
        {
            /// <summary>
            /// Keyed by year * 100 + month; streams stay open until Close, so each month's file is
            /// opened at most once per run.
            /// </summary>
            private Dictionary<int, FileStream> files = new Dictionary<int, FileStream>();

            public void Write(LineData line)
            {
                GetFileStream(line).Write(line.text, 0, line.text.Length);
            }

            private FileStream GetFileStream(LineData line)
            {
                int key = GetKey(line);

                FileStream outfile;
                if (files.TryGetValue(key, out outfile))
                {
                    return outfile;
                }

                // FileMode.Append creates the file if it is missing and otherwise writes after its
                // existing content, so a later run extends the monthly files from earlier runs.
                files.Add(key, outfile = new FileStream(GetFileName(line), FileMode.Append, FileAccess.Write));
                return outfile;
            }

            private string GetFileName(LineData line)
            {
                // Two-digit year and month around the kanji for year and month, for example year
                // 2023 and month 3 give 23年03月.log; month 0, from an unrecognised name, yields a
                // 00 file.
                return String.Format("{0:00}年{1:00}月.log", line.year % 100, line.month);
            }

            private int GetKey(LineData line)
            {
                // For example, 2023 and 3 give 202303; since months run from 0 to 12, keys from
                // different years never collide.
                return line.year * 100 + line.month;
            }

            /// <summary>
            /// Pushes the buffered bytes of every open month file out without closing them, so
            /// later archives keep writing to the same streams.
            /// </summary>
            public void Flush()
            {
                foreach (KeyValuePair<int, FileStream> kv in files)
                {
                    kv.Value.Flush();
                }
            }

            public void Close()
            {
                foreach (KeyValuePair<int, FileStream> kv in files)
                {
                    kv.Value.Close();
                }
            }
        }

        /// <summary>
        /// Parses one access-log line field by field and returns its raw bytes in line.text. When a
        /// newline turns up where a separator was expected, skip is set, the Refresh at the top of
        /// the outer loop drops the bytes read so far, and parsing restarts on the next line, so
        /// malformed lines vanish silently.
        /// </summary>
        private static bool ReadLine(ref LineData line, BufferedBinaryReader binReader)
        {
            try
            {
                byte[] buffer = new byte[1024];
                Byte c;
                Boolean skip = true;
                int length;

                while (skip)
                {
                    skip = false;
                    binReader.Refresh();

                    //ローカル側のアドレスを読み飛ばす
                    length = 0;
                    while (true)
                    {
                        c = binReader.ReadByte();
                        if (c == ' ')
                        {
                            // Only the host is copied out; the two fields after it are read just
                            // to move the reader forward.
                            line.host = new byte[length];
                            Array.Copy(buffer, line.host, length);
                            break;
                        }
                        else if (c == '\n')
                        {
                            skip = true;
                            break;
                        }
                        else
                        {
                            buffer[length++] = c;
                        }
                    }

                    //ローカル側の識別子を読み飛ばす
                    if (!skip)
                    {
                        while (true)
                        {
                            c = binReader.ReadByte();
                            if (c == ' ')
                            {
                                break;
                            }
                            else if (c == '\n')
                            {
                                skip = true;
                                break;
                            }
                        }
                    }

                    //ローカル側のユーザIDを読み飛ばす
                    if (!skip)
                    {
                        while (true)
                        {
                            c = binReader.ReadByte();
                            if (c == ' ')
                            {
                                break;
                            }
                            else if (c == '\n')
                            {
                                skip = true;
                                break;
                            }
                        }
                    }

                    if (!skip)
                    {
                        // One byte, two bytes and one byte are skipped to reach the three month
                        // letters, as in a day field such as [07/; none of these fixed-count reads
                        // check for a newline.
                        length = 0;
                        //時刻情報開始位置まで読み飛ばす
                        binReader.ReadByte();
                        binReader.ReadBytes(2);
                        binReader.ReadByte();
                        //時刻情報読み込み
                        buffer[0] = binReader.ReadByte();
                        buffer[1] = binReader.ReadByte();
                        buffer[2] = binReader.ReadByte();

                        // Months are told apart by as few letters as possible, so the order of the
                        // tests matters: S takes Sep before the p test that means Apr, and r takes
                        // Mar before the a test that means Jan. For example, Jun reaches the u
                        // test and gives 6, while Jul stops at the l test and gives 7.
                        if (buffer[0] == 'D')
                        {
                            line.month = 12;
                        }
                        else if (buffer[0] == 'F')
                        {
                            line.month = 2;
                        }
                        else if (buffer[0] == 'N')
                        {
                            line.month = 11;
                        }
                        else if (buffer[0] == 'O')
                        {
                            line.month = 10;
                        }
                        else if (buffer[0] == 'S')
                        {
                            line.month = 9;
                        }
                        else if (buffer[1] == 'p')
                        {
                            line.month = 4;
                        }
                        else if (buffer[2] == 'g')
                        {
                            line.month = 8;
                        }
                        else if (buffer[2] == 'l')
                        {
                            line.month = 7;
                        }
                        else if (buffer[2] == 'r')
                        {
                            line.month = 3;
                        }
                        else if (buffer[2] == 'y')
                        {
                            line.month = 5;
                        }
                        else if (buffer[1] == 'a')
                        {
                            line.month = 1;
                        }
                        else if (buffer[1] == 'u')
                        {
                            line.month = 6;
                        }
                        else
                        {
                            line.month = 0;
                        }

                        //読み飛ばす
                        binReader.ReadByte();
                        // Four ASCII digits become a number by subtracting '0' from each, for
                        // example 2023 gives 2*1000 + 0*100 + 2*10 + 3; bytes that are not digits
                        // produce other values without raising an error.
                        line.year = (binReader.ReadByte() - '0') * 1000
                                   + (binReader.ReadByte() - '0') * 100
                                   + (binReader.ReadByte() - '0') * 10
                                   + (binReader.ReadByte() - '0');
                        // Skips the separator and the hour, minute and second with their colons,
                        // then nine more bytes, then everything up to the next space, leaving the
                        // reader inside the text after the timestamp.
                        binReader.ReadByte();
                        binReader.ReadBytes(2);
                        binReader.ReadByte();
                        binReader.ReadBytes(2);
                        binReader.ReadByte();
                        binReader.ReadBytes(2);
                        binReader.ReadBytes(9);

                        //IPアドレスの区切り文字まで読み飛ばし
                        do { } while (binReader.ReadByte() != ' ');

                        //ログメッセージ部の読み飛ばし
                        while (true)
                        {
                            c = binReader.ReadByte();
                            if (c == ' ')
                            {
                                break;
                            }
                            else if (c == '\n')
                            {
                                skip = true;
                                break;
                            }
                        }
                    }

                    if (!skip)
                    {
                        // Fixed skips of seven bytes and then three bytes come before a scan to
                        // the next space, in which a digit continues the scan just as any other
                        // non-space byte does.
                        binReader.ReadBytes(7);
                        //"GET"・"POST"の部分を読み飛ばす
                        binReader.ReadByte();
                        binReader.ReadBytes(2);
                        //"/"の部分まで読み飛ばす
                        while (true)
                        {
                            c = binReader.ReadByte();
                            if ('0' <= c && c <= '9')
                            {
                                continue;
                            }
                            if (c == ' ')
                            {
                                break;
                            }
                            else if (c == '\n')
                            {
                                skip = true;
                                break;
                            }
                        }
                    }

                    if (!skip)
                    {
                        //スペースまで読み飛ばす（アクセスしたＵＲＬ）
                        while (true)
                        {
                            c = binReader.ReadByte();
                            if ('0' <= c && c <= '9')
                            {
                                continue;
                            }
                            if (c == ' ')
                            {
                                break;
                            }
                            else if (c == '\n')
                            {
                                // Unlike the other scans, a newline here ends the record
                                // successfully, and the line is returned whole without the quoted
                                // fields that otherwise follow.
                                line.text = binReader.GetBuffer();
                                return true;
                            }
                        }

                        //残りを読み捨て
                        binReader.ReadByte();

                        while (true)
                        {
                            c = binReader.ReadByte();
                            // Scans up to the closing quote; a newline before it discards the
                            // line.
                            if (c == '\"')
                            {
                                break;
                            }
                            else if (c == '\n')
                            {
                                skip = true;
                                break;
                            }
                        }
                    }

                    // Two bytes after the previous quote are skipped, then bytes are consumed up
                    // to the next quote; reaching a newline first discards the line.
                    if (!skip)
                    {
                        //リファラ・ユーザエージェント内を読み飛ばす
                        binReader.ReadByte(); binReader.ReadByte();
                        while (true)
                        {
                            c = binReader.ReadByte();
                            if (c == '\"')
                            {
                                break;
                            }
                            else if (c == '\n')
                            {
                                skip = true;
                                break;
                            }
                        }
                    }

                    // The byte after the final quote is read without any check and becomes the
                    // last byte of line.text.
                    if (!skip)
                    {
                        //改行文字読み捨て
                        binReader.ReadByte();
                    }
                }

                // Reached only after a full parse; GetBuffer returns every byte read since the
                // last Refresh, which is exactly this line.
                line.text = binReader.GetBuffer();
                return true;
            }
            catch (EndOfStreamException)
            {
                // The end of the stream at any point, even partway through a line, ends the file,
                // and the partial line is not returned.
                return false;
            }
        }

        private static void SkipGZipHeader(FileStream fs)
        {
        }

        private static String[] FindGZipFiles()
        {
            // Only the working directory itself is searched; Array.Sort then orders the names with
            // the default string comparison, so archives are processed, and deleted, in name
            // order.
            String[] filenames = Directory.GetFiles("./", "*.gz", SearchOption.TopDirectoryOnly);
            Array.Sort(filenames);
            return filenames;
        }
    }
}
