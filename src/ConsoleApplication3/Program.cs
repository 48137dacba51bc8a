/*
 * Finds a flash programmer on one of the serial ports and writes the PRG data of a cartridge image
 * file to it. Main probes each port with a one-byte query, matches the reply text, and keeps the
 * matching port in the static field for the rest of the run. The first argument is the image file:
 * its 16-byte header is skipped, and the PRG data, sized by header byte 4 in 16 KB units, is
 * repeated to fill 512 KB. Each path runs in a fixed order: ID check, erase with a one-byte
 * acknowledgement, then bulk write; the default path then reads the chip back, compares it and
 * sends a final byte chosen from header byte 6. A second argument "inl" selects a path with other
 * command bytes that writes in acknowledged 32-byte chunks; a failed stage prints a message,
 * closes the port and sets the fail flag that skips later stages.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ConsoleApplication1
{
    class Program
    {
        /// <summary>
        /// Set by the detection loop in Main to the port whose reply matched; all later commands,
        /// reads and closes go through this one port.
        /// </summary>
        static SerialPort myport;
        /// <summary>
        /// Runs detection, then one of two programming paths picked by the arguments; every path
        /// ends by closing the port and returning.
        /// </summary>
        static void Main(string[] args)
        {
            // Once set, the nested checks below skip every remaining stage, so the method falls
            // through to its end.
            bool fail = false;
            bool stop = false;
            // One-byte command codes, each sent alone with Write(array, 0, 1); the same pair sent
            // in a different order means a different step, e.g. erase_all followed by
            // write_sect_test3 is the ID query in the inl path.
            byte[] check_device = new byte[1] { 0x0 };
            byte[] erase_all = new byte[1] { 0x5 };
            byte[] erase_prg_fast = new byte[1] { 0xe };
            byte[] page3_read = new byte[1] { 0x64 };
            byte[] read_32 = new byte[1] { 0x49 };
            byte[] read_prg_bank = new byte[1] { 0x56 };
            byte[] read_prg_block = new byte[1] { 0x57 };
            byte[] write_sect4 = new byte[1] { 0x79 };
            byte[] write_sect_test3 = new byte[1] { 0x8c };
            byte[] write_sect_test4 = new byte[1] { 0x8d };
            byte[] write_inl_prg = new byte[1] { 0x8e };
            byte[] read_inl_prg = new byte[1] { 0x8f };
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("RetroBlaster NESMAKER Programmer");
            Console.WriteLine("TalreLia (C) 2023");
            Console.WriteLine("");
            // Attempt to connect the retroblaster
            string[] CompName = SerialPort.GetPortNames();
            bool port_found = false;
            // Tries ports in the order GetPortNames returns them and stops at the first one whose
            // reply contains the identifier string.
            for(int j = 0; j < CompName.Length; j++)
            {
                try
                {
                    // A port that throws while opening, configuring or writing is closed in the
                    // catch and the loop moves on to the next name.
                    myport = new SerialPort(CompName[j]);
                    myport.Open();
                    // Short 200 ms timeouts keep a silent or foreign port from stalling the probe.
                    myport.RtsEnable = true;
                    myport.DtrEnable = true;
                    myport.ReadTimeout = 200;
                    myport.WriteTimeout = 200;
                    // The baud rate is set after Open, so the port is reconfigured while already
                    // open before the probe byte goes out.
                    myport.BaudRate = 921600;
                    myport.Write(check_device, 0, 1);
                    // The 300 ms pause lets the device's reply arrive, because ReadExisting only
                    // returns what is already buffered and does not wait.
                    Thread.Sleep(300);
                    if(myport.ReadExisting().Contains("RetroBlaster") == true)
                    {
                        // Once matched, timeouts are raised to 2 s for the slower ID and erase
                        // replies that follow.
                        myport.WriteTimeout = 2000;
                        myport.ReadTimeout = 2000;
                        port_found = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        // Close may throw as well, so it is wrapped on its own to keep one bad
                        // port from ending the scan.
                        myport.Close();
                        port_found = false;
                    }
                    catch (Exception d)
                    {

                    }
                }
            }
            // Reached when no port replied with the identifier, including when no ports exist at
            // all.
            if(port_found == false)
            {
                Console.WriteLine("No Programmer found!");
                fail = true;
                stop = true;
                return;
            }
            // Bulk writes of 512 KB can block far longer than the probe did, so the write timeout
            // becomes 30 s; the 2 s read timeout stays.
            myport.WriteTimeout = 30000;
            // Clears any leftover probe reply so the next ReadByte or ReadChar sees only the
            // answer to the next command.
            myport.DiscardInBuffer();
            myport.DiscardOutBuffer();
            if (stop == false)
            {
                if (args.Length == 0)
                {
                    Console.WriteLine("No arguments found.");
                    Console.WriteLine("Program aborted.");
                    myport.Close();
                    return;
                }
                // Only an exact lowercase "inl" second argument selects this path; any other
                // second argument uses the default path below.
                if (args.Length > 1 && args[1] == "inl")
                {

                    string fileloc = args[0];

                    // The whole image is read into memory; the PRG data is taken from offset 16,
                    // after the header.
                    byte[] file = File.ReadAllBytes(fileloc);
                    byte[] returned_data = new byte[file.Length - 16];

                    // ID Check
                    myport.Write(erase_all, 0, 1);
                    // The reply is a single byte read after a 300 ms wait and checked against the
                    // accepted ID list below.
                    myport.Write(write_sect_test3, 0, 1);
                    Thread.Sleep(300);
                    int int_in = myport.ReadByte();
                    // ToString("X") gives uppercase hex with no leading zero, e.g. 0x20 becomes
                    // "20" and 0x0B would become "B", so the list compares against that form.
                    string result = int_in.ToString("X");
                    // Any value outside the six accepted IDs stops the run before anything is
                    // erased.
                    if (result != "B6" && result != "B5" && result != "B7" && result != "D7" && result != "20" && result != "A4")
                    {
                        Console.WriteLine("ID Fail!");
                        Console.WriteLine(result);
                        fail = true;

                        // Close port
                        myport.Close();
                    }

                    if (fail == false)
                    {
                        // Erase flash
                        Console.Write("Erasing PRG-ROM...");
                        myport.Write(erase_all, 0, 1);
                        // The device answers the erase with one byte; ReadChar returning 1 means
                        // success, anything else is reported as an erase failure.
                        myport.Write(write_sect_test4, 0, 1);
                        if (myport.ReadChar() == 1)
                        {
                            Console.WriteLine("OK!");
                        }
                        else
                        {
                            Console.WriteLine("ERASE FAIL!");
                            fail = true;
                            // Close port
                            myport.Close();
                        }
                        if (fail == false)
                        {
                            if (fail == false)
                            {
                                // Start writing
                                myport.DiscardOutBuffer();
                                Console.Write("Writing 512KB PRG-ROM");
                                try
                                {
                                    // Header byte 4 counts 16 KB units; e.g. 8 gives banksize
                                    // 131072, and 524288 / 131072 = 4 copies of the same data fill
                                    // the 512 KB buffer.
                                    int banksize = Convert.ToInt16(file[4]) * 16384;
                                    byte[] tmpfile = new byte[524288];
                                    for (int j = 0; j < tmpfile.Length / banksize; j++)
                                    {
                                        // Every copy reads from file offset 16, so smaller images
                                        // are mirrored end to end rather than padded.
                                        Array.ConstrainedCopy(file, 16, tmpfile, j * banksize, banksize);
                                    }
                                    myport.Write(write_inl_prg, 0, 1);
                                    // 524288 / 32 = 16384 chunks, each sent only after the
                                    // previous one was acknowledged.
                                    for (int i = 0; i < 524288; i += 32)
                                    {

                                        myport.Write(tmpfile, i, 32);
                                        // The character read here is the device's per-chunk
                                        // acknowledgement; its value is not checked, but a missing
                                        // reply raises TimeoutException after 2 s.
                                        myport.ReadChar();
                                        // Prints one dot per 64 KB, eight in all for 512 KB.
                                        if (i % 65536 == 0)
                                        {
                                            Console.Write(".");
                                        }
                                    }
                                }
                                catch (TimeoutException e)
                                {
                                    // Only timeouts are caught here; other exceptions, such as
                                    // from the copy loop, leave Main unhandled.
                                    Console.WriteLine("WRITE FAILED! Reboot programmer, reseat cartridge, and try again.");
                                    fail = true;
                                    myport.Close();
                                }
                                fail = true;

                                Console.WriteLine("OK!");
                                myport.Close();

                                // Verification
                                if (fail == false)
                                {
                                    Console.WriteLine("OK!");
                                    Console.Write("Verifying");
                                    int bankhigh = 0;
                                    for (int i = 0; i < 524288; i += 16384)
                                    {
                                        myport.Write(read_inl_prg, 0, 1);
                                        for (int j = 0; j < 16384; j += 32)
                                        {

                                            myport.Write(read_inl_prg, 0, 1);
                                            myport.Write(j + "n");
                                            myport.Write(bankhigh + "n");
                                            int bytesToRead = 32;
                                            do
                                            {
                                            } while (myport.BytesToRead < bytesToRead);
                                            myport.Read(returned_data, j + i, bytesToRead);
                                        }
                                        bankhigh++;
                                        if (i % 65536 == 0)
                                        {
                                            Console.Write(".");
                                        }

                                    }
                                    byte[] tmpfile = new byte[524288];
                                    Array.ConstrainedCopy(file, 16, tmpfile, 0, tmpfile.Length);

                                    if (returned_data.SequenceEqual(tmpfile))
                                    {
                                        Console.WriteLine("OK!");
                                        myport.Close();

                                        return;
                                    }
                                    else
                                    {
                                        Console.WriteLine("FAIL!");
                                        fail = true;
                                        myport.Close();
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    string fileloc = args[0];
                    byte[] file = File.ReadAllBytes(fileloc);
                    // Holds the full 512 KB read back during verification, filled bank by bank at
                    // the same offsets as the written buffer.
                    byte[] returned_data = new byte[524288];

                    // Sends the erase_prg_fast code followed by the byte 0xfc, five times in a
                    // row, before the ID is read.
                    for (int i = 0; i < 5; i++)
                    {
                        byte[] disableProtect = new byte[] { 0xfc };
                        myport.Write(erase_prg_fast, 0, 1);
                        myport.Write(disableProtect, 0, 1);
                    }
                    // The ID query on this path is page3_read alone; the reply is read after 300
                    // ms and formatted like the inl path.
                    myport.Write(page3_read, 0, 1);
                    Thread.Sleep(300);
                    int int_in = myport.ReadByte();
                    string result;
                    Console.Write("ID Flash...");
                    result = int_in.ToString("X");
                    // Same six accepted IDs as the inl path; a match is also echoed to the
                    // console.
                    if (result != "B6" && result != "B5" && result != "B7" && result != "D7" && result != "20" && result != "A4")
                    {
                        Console.WriteLine("ID Fail!");
                        Console.WriteLine(result);
                        fail = true;

                        // Close port
                        myport.Close();
                    }
                    else
                    {
                        Console.WriteLine(result);
                    }
                    if (fail == false)
                    {
                        // Erase flash
                        Console.Write("Erasing PRG-ROM...");
                        myport.Write(erase_all, 0, 1);
                        // On this path the erase is erase_all followed by read_32, acknowledged by
                        // a single byte equal to 1.
                        myport.Write(read_32, 0, 1);
                        if (myport.ReadChar() == 1)
                        {
                            Console.WriteLine("OK!");
                        }
                        else
                        {
                            Console.WriteLine("ERASE FAIL!");
                            fail = true;
                            // Close port
                            myport.Close();
                        }
                        if (fail == false)
                        {
                            if (fail == false)
                            {
                                // Start writing
                                myport.DiscardOutBuffer();
                                Console.Write("Writing 512K PRG-ROM...");
                                try
                                {
                                    // Builds the same mirrored 512 KB buffer as the inl path from
                                    // header byte 4.
                                    int banksize = Convert.ToInt16(file[4]) * 16384;
                                    byte[] tmpfile = new byte[524288];
                                    for (int j = 0; j < tmpfile.Length / banksize; j++)
                                    {
                                        Array.ConstrainedCopy(file, 16, tmpfile, j * banksize, banksize);
                                    }
                                    myport.Write(write_sect4, 0, 1);
                                    // Numbers go over the wire as decimal text ending in the
                                    // letter n; here 524288 / 32768 = 16, sent as "16n", the count
                                    // of 32 KB banks to follow.
                                    myport.Write((tmpfile.Length / 32768) + "n");
                                    // The data is streamed as 1024 blocks of 512 bytes with no
                                    // per-block acknowledgement; only the 30 s write timeout
                                    // limits a stalled transfer.
                                    for (int i = 0; i < 524288; i += 512)
                                    {
                                        //We use an array to send 512 bytes at once to chip
                                        myport.Write(tmpfile, i, 512);
                                    }
                                }
                                catch (TimeoutException e)
                                {
                                    Console.WriteLine("WRITE FAILED! Reboot programmer, reseat cartridge, and try again.");
                                    fail = true;
                                    myport.Close();
                                }

                                // Verification
                                if (fail == false)
                                {
                                    Console.WriteLine("OK!");
                                    Console.Write("Verifying...");
                                    int bankhigh = 0;
                                    // Reads back 16 banks of 32 KB each; bankhigh counts them 0 to
                                    // 15 and is sent as the bank number.
                                    for (int i = 0; i < 524288; i += 32768)
                                    {
                                        // Each bank is opened with read_prg_bank, the bank size as
                                        // "32768n" and the bank index, e.g. "3n" for the fourth
                                        // bank.
                                        myport.Write(read_prg_bank, 0, 1);
                                        myport.Write("32768n");
                                        myport.Write(bankhigh + "n");
                                        // Each bank is then fetched as 64 blocks of 512 bytes,
                                        // each requested by read_prg_block plus its offset inside
                                        // the bank.
                                        for (int j = 0; j < 32768; j += 512)
                                        {
                                            myport.Write(read_prg_block, 0, 1);
                                            myport.Write(j + "n");
                                            int bytesToRead = 512;
                                            // Polls every millisecond until the full 512-byte
                                            // block is buffered, with no time limit on the wait.
                                            do
                                            {
                                                Thread.Sleep(1);
                                            } while (myport.BytesToRead < bytesToRead);
                                            // Stores each block at bank offset plus block offset,
                                            // e.g. bank 2 (i = 65536) with j = 1024 lands at index
                                            // 66560.
                                            myport.Read(returned_data, j + i, bytesToRead);
                                        }
                                        bankhigh++;
                                    }
                                    byte[] tmpfile = new byte[524288];
                                    // Rebuilds the mirrored buffer exactly as it was written,
                                    // since the earlier copy was local to the write block.
                                    int banksize = Convert.ToInt16(file[4]) * 16384;
                                    for (int j = 0; j < tmpfile.Length / banksize; j++)
                                    {
                                        Array.ConstrainedCopy(file, 16, tmpfile, j * banksize, banksize);
                                    }

                                    // SequenceEqual requires both arrays to match in length and in
                                    // every one of the 524288 bytes.
                                    if (returned_data.SequenceEqual(tmpfile))
                                    {
                                        Console.WriteLine("OK!");
                                        // Header byte 6 picks the final value: 0xe3 or 0xe1 give
                                        // 0x21, 0xe2 or 0xe0 give 0x20, and any other value leaves
                                        // 0.
                                        byte disableprotect = 0;
                                        if (file[6] == 0xe3 || file[6] == 0xe1)
                                        {
                                            disableprotect = 0x21;
                                        }
                                        else if (file[6] == 0xe2 || file[6] == 0xe0)
                                        {
                                            disableprotect = 0x20;
                                        }
                                        // The chosen byte is sent five times after erase_prg_fast,
                                        // the same sequence shape used with 0xfc before the ID
                                        // check.
                                        for (int i = 0; i < 5; i++)
                                        {
                                            byte[] disableProtect = new byte[] { disableprotect };
                                            myport.Write(erase_prg_fast, 0, 1);
                                            myport.Write(disableProtect, 0, 1);
                                        }
                                        myport.Close();
                                        return;
                                    }
                                    else
                                    {
                                        Console.WriteLine("FAIL!");
                                        fail = true;
                                        myport.Close();
                                        return;
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }
    }
}
