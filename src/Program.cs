/*
 * Rewrites a compressed tile file and writes an assembler include file of .define lines that give
 * each tile's byte offset, echoing every line to the console. Main picks mirror mode from the
 * second argument. IndexFile then walks the input tile by tile, copying every byte to a new tile
 * file. It decodes each tile's header byte only far enough to know how many bytes follow it. In
 * mirror mode the tile count is doubled and a 0x55 byte follows each tile; otherwise the new file
 * replaces the input.
 */
using System;
using System.IO;
using System.Text;

namespace CompressedDataIndexer
{
    class Program
    {
        /// <summary>
        /// With no arguments nothing happens; a second argument of /m or -m, in any case, turns on
        /// mirror mode, and any other second argument is ignored.
        /// </summary>
        static void Main(string[] args)
        {
            if(args.Length < 1) {
                return;
            } else if(args.Length < 2) {
                IndexFile(new FileInfo(args[0]), false);
            } else {
                IndexFile(new FileInfo(args[0]), args[1].ToLower()=="/m" || args[1].ToLower()=="-m");
            }
        }

        /// <summary>
        /// Sends one line both to the console and to the include file.
        /// </summary>
        static void WriteLine(String arg, StreamWriter writer)
        {
            Console.WriteLine(arg);
            writer.WriteLine(arg);
        }

        /// <summary>
        /// The include writer and the tile stream stay open until the end; the tile stream is
        /// closed before its file is moved over the input.
        /// </summary>
        static void IndexFile(FileInfo file, Boolean mirrorTile)
        {
            Byte myByte;

            StreamWriter outputStream;
            FileStream outputTiles;
            // Both branches name the include file from the file's name before its first dot, or
            // all of it without a dot, in the file's own folder.
            if(file.FullName.Contains(".psgcompr")) {
                outputStream = new StreamWriter(Path.Combine(file.DirectoryName, file.Name.Split('.')[0]) + ".indexes.inc");
                // Every ".psgcompr" in the full path is replaced, so the new tile file sits beside
                // the input under a ".m.psgcompr" name.
                outputTiles = new FileStream(file.FullName.Replace(".psgcompr", ".m.psgcompr"), FileMode.Create, FileAccess.Write, FileShare.None);
            } else {
                outputStream = new StreamWriter(Path.Combine(file.DirectoryName, file.Name.Split('.')[0]) + ".indexes.inc");
                outputTiles = new FileStream(file.FullName + ".m", FileMode.Create, FileAccess.Write, FileShare.None);
            }

            FileStream assetFile = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);

            Int32 xl;
            Int32 xh;

            // Mirror mode doubles the 16-bit tile count: the low byte is shifted left and its
            // carry is added into the shifted high byte. For a count of 0x0180, xl is 0x100, so
            // 0x00 is written, and xh is 2 + 1 = 3, giving 0x0300.
            if(mirrorTile) {
                xl = assetFile.ReadByte() << 1; //tile count low
                outputTiles.WriteByte((Byte)(xl & 0xff));
                xh = assetFile.ReadByte() << 1; //tile count high
                xh += xl >> 8;
                outputTiles.WriteByte((Byte)(xh & 0xff));
            } else {
                outputTiles.WriteByte((Byte)assetFile.ReadByte()); //tile count low
                outputTiles.WriteByte((Byte)assetFile.ReadByte()); //tile count high
            }

            // Open up the section within the header using a header guard setup to avoid it being included more than once
            WriteLine(".ifndef __" + RemoveSpecialCharacters(file.Name.Split('.')[0]).ToUpper() + "_INDEXES_INC__", outputStream);
            WriteLine(".define __" + RemoveSpecialCharacters(file.Name.Split('.')[0]).ToUpper() + "_INDEXES_INC__", outputStream);
            WriteLine("", outputStream);

            Int32 tileCounter = 0;
            // Offsets are taken less 2 so they count from just after the tile count, which makes
            // the first tile's index 0.
            while(assetFile.Position<assetFile.Length) {
                //Write the tile position as the index of this tile
                WriteLine(".define " + RemoveSpecialCharacters(file.Name.Split('.')[0]) + "Tiles." + tileCounter++ + " " + (outputTiles.Position - 2), outputStream);

                // The header byte holds four two-bit codes read from the top down. Codes 00 and 01
                // bring no further bytes, 11 brings eight, and 10 brings a config byte that sets
                // how many more follow.
                myByte = (Byte)assetFile.ReadByte();
                // A header of 0x55 is written out as 0x56 then 0x00; since all four of its codes
                // are 01, no further input bytes belong to it.
                if(myByte == 0x55) { //escape mirrors
                    outputTiles.WriteByte(0x56);
                    outputTiles.WriteByte(0x00);
                } else {
                    outputTiles.WriteByte(myByte);
                }

                for(Int32 i=0; i<4; i++) {
                    Byte code = (Byte)(myByte & 0b11000000); //Isolate and copy the two most significant bits
                    myByte <<= 2; //We are done with the two most significant bits so we shift over 
                    switch(code) {
                        case 0x0:
                            continue;
                        case 0x40:
                            continue;
                    }

                    if(code == 0xC0) {
                        var patternBytes = new Byte[8];
                        assetFile.Read(patternBytes, 0, 8);
                        outputTiles.Write(patternBytes, 0, 8);
                    } else {
                        Byte byteConfig = (Byte)assetFile.ReadByte();
                        outputTiles.WriteByte(byteConfig);

                        // The config byte splits into a high six-bit field and a low two-bit
                        // field. When the low field is not 3, a high field of 0x00 or 0x10 brings
                        // nothing more, and 0x20 or 0x40 bring a pixel byte plus one byte per
                        // cleared bit in it. Anything else brings one byte per cleared bit of the
                        // config byte, plus one: for 0x03 that is 6 + 1 = 7 bytes.
                        if((Byte)(byteConfig & 0b11111100) != 0b00000000 || (Byte)(byteConfig & 0b00000011) == 0b00000011) {
                            if((Byte)(byteConfig & 0b11111100) != 0b00010000 || (Byte)(byteConfig & 0b00000011) == 0b00000011) {
                                if((Byte)(byteConfig & 0b11111100) == 0b00100000 && (Byte)(byteConfig & 0b00000011) != 0b00000011) {
                                    Byte pixelValues = (Byte)assetFile.ReadByte();
                                    outputTiles.WriteByte(pixelValues);

                                    // For a pixel byte of 0xF0, four bytes follow.
                                    var myByteArray = new Byte[countBitsCleared(pixelValues)];
                                    assetFile.Read(myByteArray, 0, myByteArray.Length);
                                    outputTiles.Write(myByteArray, 0, myByteArray.Length);
                                } else if((Byte)(byteConfig & 0b11111100) == 0b01000000 && (Byte)(byteConfig & 0b00000011) != 0b00000011) {
                                    Byte pixelValues = (Byte)assetFile.ReadByte();
                                    outputTiles.WriteByte(pixelValues);

                                    var myByteArray = new Byte[countBitsCleared(pixelValues)];
                                    assetFile.Read(myByteArray, 0, myByteArray.Length);
                                    outputTiles.Write(myByteArray, 0, myByteArray.Length);
                                } else {
                                    var moreBytes = new Byte[countBitsCleared(byteConfig) + 1];
                                    assetFile.Read(moreBytes, 0, moreBytes.Length);
                                    outputTiles.Write(moreBytes, 0, moreBytes.Length);
                                }
                            }
                        }
                    }
                }
                if(mirrorTile) {
                    // Create a mirrored copy of the tile
                    outputTiles.WriteByte(0x55);
                    // The mirrored copy takes the next number without a define of its own, so the
                    // defines are numbered 0, 2, 4 and so on.
                    tileCounter++;
                }
            }
            assetFile.Close();

            WriteLine("", outputStream);

            // Close the header guard we set at the beginning of the file
            WriteLine(".endif", outputStream);

            outputTiles.Close();

            // Without mirror mode the rewritten file takes the input's name and the input is
            // deleted; in mirror mode both files are kept.
            if(!mirrorTile) {
                File.Delete(file.FullName);
                File.Move(outputTiles.Name, file.FullName);
            }

            outputStream.Close();
        }
        
        /// <summary>
        /// Counts the zero bits among all eight bits, shifting each into the lowest place: 0xF0
        /// gives 4, 0x00 gives 8 and 0xFF gives 0.
        /// </summary>
        static int countBitsCleared(Byte bits)
        {
            Int32 bitCount = 0;
            for(Int32 i=0; i<8; i++) {
                if((bits & 0b00000001) == 0b00000000) {
                    bitCount++;
                }
                bits>>=1;
            }
            return bitCount;
        }
        
        /// <summary>
        /// Keeps only ASCII digits, letters, '.' and '_' for the symbol names built above, so
        /// "my-tiles" becomes "mytiles".
        /// </summary>
        static String RemoveSpecialCharacters(String str) {
            StringBuilder sb = new StringBuilder();
            foreach (char c in str) {
                if (
                    (c >= '0' && c <= '9') 
                    || (c >= 'A' && c <= 'Z') 
                    || (c >= 'a' && c <= 'z') 
                    || c == '.' 
                    || c == '_'
                ) {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
