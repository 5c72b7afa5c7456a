/*
 * Hand-builds NBT bytes and checks what NBTreader extracts: Start loads and optionally
 * decompresses them, then ReadTAG_Compound walks from the root and fills the read_* fields. Cases
 * cover gzip and zlib, resets on Start, big-endian scalars, skipped tags, the 16-section cap and
 * cut-short input.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using import;
using Xunit;

namespace tests {
  // Writes NBT the way a save holds it: big-endian numbers, strings behind a 2-byte length.
  class Nbt {
    readonly MemoryStream s = new MemoryStream();
    /// <summary>
    /// Writes the low size bytes of v, most significant first; Num(-5, 4) gives FF FF FF FB.
    /// </summary>
    public Nbt Num(long v, int size) {
      for (int i = size - 1; i >= 0; i--) {
        s.WriteByte((byte)(v >> (8 * i)));
      }
      return this;
    }
    public Nbt Str(string v) {
      Num(v.Length, 2);
      s.Write(Encoding.ASCII.GetBytes(v));
      return this;
    }
    public Nbt Tag(byte type, string name) => Num(type, 1).Str(name);
    public Nbt Dbl(double v) => Num(BitConverter.DoubleToInt64Bits(v), 8);
    public byte[] Bytes() => s.ToArray();
  }

  public class NBTreaderTests {
    /// <summary>
    /// Root holds Data with spawn ints and a Player compound whose Pos lists three doubles; the
    /// three trailing zeros close Player, Data and the root.
    /// </summary>
    static byte[] Level() => new Nbt().Tag(10, "").Tag(10, "Data").Tag(2, "version").Num(1, 2)
      .Tag(3, "SpawnX").Num(10, 4).Tag(3, "SpawnY").Num(64, 4).Tag(3, "SpawnZ").Num(-5, 4)
      .Tag(10, "Player").Tag(9, "Pos").Num(6, 1).Num(3, 4).Dbl(1.5).Dbl(70).Dbl(-2.5)
      .Num(0, 1).Num(0, 1).Num(0, 1).Bytes();

    static byte[] Chunk(int sections) {
      var nbt = new Nbt().Tag(10, "").Tag(10, "Level").Tag(3, "xPos").Num(3, 4).Tag(3, "zPos").Num(-7, 4)
        .Tag(9, "Sections").Num(10, 1).Num(sections, 4);
      for (int i = 0; i < sections; i++) {
        // Each section is byte Y = i, a 2-byte Blocks array B0, i and a 1-byte Data array D0 + i,
        // then an end byte.
        nbt.Tag(1, "Y").Num(i, 1).Tag(7, "Blocks").Num(2, 4).Num(0xB000 + i, 2).Tag(7, "Data").Num(1, 4).Num(0xD0 + i, 1).Num(0, 1);
      }
      return nbt.Num(0, 1).Num(0, 1).Bytes();
    }

    static byte[] Pack(byte[] bytes, Func<Stream, Stream> compress) {
      var output = new MemoryStream();
      // The compressing stream is disposed before ToArray so its trailer reaches output.
      using (var zip = compress(output)) {
        zip.Write(bytes);
      }
      return output.ToArray();
    }

    static NBTreader Read(string type, byte[] bytes, byte decompress = 0) {
      var reader = new NBTreader();
      reader.Start(type, bytes, decompress);
      reader.ReadTAG_Compound();
      return reader;
    }

    [Fact]
    public void LoadDecompressesAndStartResets() {
      var reader = Read("level", Pack(Level(), s => new GZipStream(s, CompressionMode.Compress)), 1);
      Assert.Equal(Level(), reader.read);
      Assert.Equal(10, reader.read_spawn_x);
      // Start clears the level fields even before the next parse.
      reader.Start("chunk", Chunk(1), 0);
      Assert.Equal((0, 0, 0, 0.0, 0.0, 0.0), (reader.read_spawn_x, reader.read_spawn_y, reader.read_spawn_z,
        reader.read_player_x, reader.read_player_y, reader.read_player_z));
      reader.ReadTAG_Compound();
      reader.Start("", new byte[] { 0 }, 0);
      Assert.Equal((0, 0, 0, 0), (reader.read_chunk_x, reader.read_chunk_y, reader.read_chunk_z, reader.read_chunk_section_count));
    }

    [Fact]
    public void LevelGivesSpawnAndPlayerWithHeightInZ() {
      var level = Read("level", Level());
      // SpawnY's 64 lands in read_spawn_z and SpawnZ's -5 in read_spawn_y; the player's second Pos
      // double likewise goes to z.
      Assert.Equal((10, -5, 64), (level.read_spawn_x, level.read_spawn_y, level.read_spawn_z));
      Assert.Equal((1.5, -2.5, 70.0), (level.read_player_x, level.read_player_y, level.read_player_z));
    }

    [Fact]
    public void ZlibChunkGivesPositionAndSections() {
      var chunk = Read("chunk", Pack(Chunk(2), s => new ZLibStream(s, CompressionMode.Compress)), 2);
      Assert.Equal((3, -7, 2), (chunk.read_chunk_x, chunk.read_chunk_y, chunk.read_chunk_section_count));
      for (int i = 0; i < 2; i++) {
        Assert.Equal(i, chunk.read_chunk_section_z[i]);
        // id_pos and data_pos index read at the first payload byte of each section's Blocks and
        // Data arrays.
        Assert.Equal(0xB0, chunk.read[chunk.read_chunk_section_id_pos[i]]);
        Assert.Equal(i, chunk.read[chunk.read_chunk_section_id_pos[i] + 1]);
        Assert.Equal(0xD0 + i, chunk.read[chunk.read_chunk_section_data_pos[i]]);
      }
    }

    [Fact]
    public void SingleValuesAreBigEndianInTurnAndZeroPastTheEnd() {
      var reader = new NBTreader();
      reader.Start("", new Nbt().Num(0xFE, 1).Num(-2, 2).Num(-300000, 4).Num(1L << 40, 8)
        .Num(BitConverter.SingleToInt32Bits(2.5f), 4).Dbl(-0.75).Str("Hi").Bytes(), 0);
      // 0xFE comes back as 254, so the byte read is unsigned.
      Assert.Equal((254, -2, -300000, 1L << 40), (reader.ReadTAG_Byte(), reader.ReadTAG_Short(), reader.ReadTAG_Int(), reader.ReadTAG_Long()));
      Assert.Equal((2.5f, -0.75, "Hi"), (reader.ReadTAG_Float(), reader.ReadTAG_Double(), reader.ReadTAG_String()));
      // Past the end each read gives zero or an empty string rather than throwing.
      Assert.Equal((0, 0, 0.0, ""), (reader.ReadTAG_Byte(), reader.ReadTAG_Int(), reader.ReadTAG_Double(), reader.ReadTAG_String()));
    }

    [Fact]
    public void OtherTagsAndNonLevelPosAreSkipped() {
      // Holds each other tag type plus lists of lists, strings and compounds; the zPos inside the
      // second listed compound still sets read_chunk_y to 9.
      var bytes = new Nbt().Tag(10, "").Tag(2, "s").Num(-1, 2).Tag(4, "l").Num(-1, 8).Tag(5, "f").Num(-1, 4)
        .Tag(6, "d").Num(-1, 8).Tag(8, "str").Str("abc").Tag(7, "ba").Num(3, 4).Num(-1, 3)
        .Tag(11, "ia").Num(2, 4).Num(-1, 8).Tag(9, "Pos").Num(6, 1).Num(3, 4).Dbl(1).Dbl(2).Dbl(3)
        .Tag(9, "lists").Num(9, 1).Num(2, 4).Num(3, 1).Num(2, 4).Num(-1, 8).Num(7, 1).Num(1, 4).Num(2, 4).Num(-1, 2)
        .Tag(9, "strs").Num(8, 1).Num(2, 4).Str("x").Str("yz")
        .Tag(9, "comps").Num(10, 1).Num(2, 4).Tag(11, "ia").Num(1, 4).Num(-1, 4).Num(0, 1).Tag(3, "zPos").Num(9, 4).Num(0, 1)
        .Tag(3, "xPos").Num(5, 4).Num(0, 1).Bytes();
      var chunk = Read("chunk", bytes);
      Assert.Equal((5, 9), (chunk.read_chunk_x, chunk.read_chunk_y));
      // Pos read outside a level parse leaves the player fields at zero.
      Assert.Equal((0.0, 0.0, 0.0), (chunk.read_player_x, chunk.read_player_y, chunk.read_player_z));
    }

    [Fact]
    public void MoreThan16SectionsKeepTheFirst16() {
      var chunk = Read("chunk", Chunk(17));
      Assert.Equal(16, chunk.read_chunk_section_count);
      // Index 15 holds the sixteenth section (Y = 15); the seventeenth is dropped.
      Assert.Equal(15, chunk.read_chunk_section_z[15]);
      Assert.Equal(15, chunk.read[chunk.read_chunk_section_id_pos[15] + 1]);
    }

    [Fact]
    public void DataCutShortEndsTheParse() {
      var bytes = Chunk(2);
      for (int len = 0; len < bytes.Length; len++) {
        // Every prefix must parse without throwing and never report more sections than exist.
        Assert.True(Read("chunk", bytes[..len]).read_chunk_section_count <= 2);
      }
      // 22 bytes cover the root header (3), Level header (8), xPos header (7) and its 4-byte
      // value, so xPos = 3 is read before the data ends.
      Assert.Equal(3, Read("chunk", bytes[..22]).read_chunk_x);
    }
  }
}
