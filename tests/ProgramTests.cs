/*
 * Runs the CompressedDataIndexer program through its own entry point on small tile files written
 * to a temporary folder. It then checks the include text the program prints and saves beside the
 * input, and the bytes it leaves in the input or in a mirrored copy. Each test builds its data
 * with Write, calls Run with the path and any option, and compares the results against expected
 * bytes and text. The console and the current directory are shared by the whole process, so Run
 * and the no-argument test put them back in finally blocks.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace CompressedDataIndexer.Tests
{
    // One class, so the tests that swap the console run one at a time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder: the
        /// constructor creates it and Dispose removes it with everything inside.
        /// </summary>
        readonly String folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Starts the program through its own entry point and returns what it prints.
        static String Run(params String[] args)
        {
            StringWriter printed = new StringWriter();
            // The previous writer is kept so the finally block can restore it even when the
            // program throws.
            TextWriter console = Console.Out;
            Console.SetOut(printed);
            try {
                // Assembly.Load finds the program by name, and EntryPoint is its Main. The
                // argument array is wrapped in a one-element object array, which Invoke needs for
                // a single string-array parameter. Anything the program throws comes back wrapped
                // by Invoke.
                Assembly.Load("CompressedDataIndexer").EntryPoint.Invoke(null, new Object[] { args });
            } finally {
                Console.SetOut(console);
            }
            return printed.ToString();
        }

        String Write(String name, params Byte[] data)
        {
            String path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void IndexesInPlaceReadingEveryCodeAndConfigForm()
        {
            String path = Write("tiles.psgcompr", 0x04, 0x00,
                0xAA, 0x00, 0x12, 0x21, 0x0F, 1, 2, 3, 4, 0x40, 0xFE, 5, // codes 10: configs 0x00, 0x12, 0x21 and 0x40
                0x1B, 0x13, 1, 2, 3, 4, 5, 6, 0xC0, 1, 2, 3, 4, 5, 6, 7, // codes 00, 01, 10 (config 0x13), 11
                0x55,
                0x80, 0xF0, 1, 2, 3, 4, 5);

            String printed = Run(path);

            // Offsets count from the byte after the two-byte header in the rewritten data. The
            // first tile spans 12 bytes and the second 16, which gives 28. The lone 0x55 tile
            // becomes 0x56 0x00, which puts the last tile at 30.
            String expected = ".ifndef __TILES_INDEXES_INC__\n.define __TILES_INDEXES_INC__\n\n"
                + ".define tilesTiles.0 0\n.define tilesTiles.1 12\n.define tilesTiles.2 28\n.define tilesTiles.3 30\n\n.endif\n";
            Assert.Equal(expected, printed);
            Assert.Equal(expected, File.ReadAllText(Path.Combine(folder, "tiles.indexes.inc")));
            // Only the single-byte tile changes, so the file grows by exactly one byte.
            Assert.Equal(new Byte[] { 0x04, 0x00,
                0xAA, 0x00, 0x12, 0x21, 0x0F, 1, 2, 3, 4, 0x40, 0xFE, 5,
                0x1B, 0x13, 1, 2, 3, 4, 5, 6, 0xC0, 1, 2, 3, 4, 5, 6, 7,
                0x56, 0x00,
                0x80, 0xF0, 1, 2, 3, 4, 5 }, File.ReadAllBytes(path));
            Assert.False(File.Exists(Path.Combine(folder, "tiles.m.psgcompr")));
        }

        [Theory]
        [InlineData("-m")]
        [InlineData("/M")]
        public void MirrorsIntoNewFileLeavingSource(String option)
        {
            Byte[] source = { 0x90, 0x01, 0x00, 0xC0, 1, 2, 3, 4, 5, 6, 7, 8 };
            String path = Write("tiles.psgcompr", source);

            String printed = Run(path, option);

            String expected = ".ifndef __TILES_INDEXES_INC__\n.define __TILES_INDEXES_INC__\n\n"
                + ".define tilesTiles.0 0\n.define tilesTiles.2 2\n\n.endif\n";
            Assert.Equal(expected, printed);
            Assert.Equal(expected, File.ReadAllText(Path.Combine(folder, "tiles.indexes.inc")));
            // The mirrored copy doubles the header count from 0x0190 to 0x0320 and puts 0x55 after
            // each tile, while the include lists only the even indexes 0 and 2.
            Assert.Equal(new Byte[] { 0x20, 0x03, 0x00, 0x55, 0xC0, 1, 2, 3, 4, 5, 6, 7, 8, 0x55 },
                File.ReadAllBytes(Path.Combine(folder, "tiles.m.psgcompr")));
            Assert.Equal(source, File.ReadAllBytes(path));
        }

        [Fact]
        public void OtherExtensionIndexesInPlaceOrMirrorsToDotM()
        {
            String path = Write("tiles.bin", 0x02, 0x00, 0x55, 0x00);

            // "x" is not a mirror option, so the file is indexed in place.
            Run(path, "x");

            Assert.Equal(new Byte[] { 0x02, 0x00, 0x56, 0x00, 0x00 }, File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ".m"));
            Assert.Contains(".define tilesTiles.1 2\n", File.ReadAllText(Path.Combine(folder, "tiles.indexes.inc")));

            // This run reads the file already rewritten by the first run, so its source is the
            // five-byte version.
            Run(path, "-m");

            Assert.Equal(new Byte[] { 0x04, 0x00, 0x56, 0x00, 0x55, 0x00, 0x55 }, File.ReadAllBytes(path + ".m"));
        }

        [Fact]
        public void NoArgumentWritesNothing()
        {
            String current = Directory.GetCurrentDirectory();
            // Running from the test folder means any file written to a relative path would fail
            // the emptiness check below.
            Directory.SetCurrentDirectory(folder);
            try {
                Assert.Equal("", Run());
            } finally {
                Directory.SetCurrentDirectory(current);
            }
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void IncludeGoesBesideFileInDottedFolderOrWithoutDot()
        {
            Directory.CreateDirectory(Path.Combine(folder, "my.dir"));
            String path = Write(Path.Combine("my.dir", "tiles.psgcompr"), 0x01, 0x00, 0x00);

            Run(path);

            Assert.Equal(".ifndef __TILES_INDEXES_INC__\n.define __TILES_INDEXES_INC__\n\n.define tilesTiles.0 0\n\n.endif\n",
                File.ReadAllText(Path.Combine(folder, "my.dir", "tiles.indexes.inc")));
            // The include name comes from the file name alone, so the dot in my.dir must not
            // shorten it to my.
            Assert.False(File.Exists(Path.Combine(folder, "my.indexes.inc")));

            // A file with no extension is still indexed in place, and its include is named after
            // the whole file name.
            path = Write(Path.Combine("my.dir", "sprites"), 0x01, 0x00, 0x55);

            Run(path);

            Assert.Equal(new Byte[] { 0x01, 0x00, 0x56, 0x00 }, File.ReadAllBytes(path));
            Assert.Contains(".define spritesTiles.0 0\n", File.ReadAllText(Path.Combine(folder, "my.dir", "sprites.indexes.inc")));
        }
    }
}
