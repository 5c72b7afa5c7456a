/*
 * Walks an NBT-style tagged binary tree and pulls out a few values: spawn coordinates, chunk
 * position, player position and, for each chunk section, its Y byte plus the offsets of its Blocks
 * and Data arrays in the buffer. Start must run first; it decompresses the input and resets every
 * result field. The caller then calls ReadTAG_Compound, which reads tags one after another through
 * the shared cursor read_pos. Payloads it has no use for are skipped, and nested lists and
 * compounds are handled by recursion. Section arrays are recorded as positions in read rather than
 * copied out.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace import {
  public class NBTreader {
    /// <summary>
    /// Tag type ids as they appear in the stream; a compound ends at the first TAG_End byte.
    /// </summary>
    const byte TAG_End = 0;
    const byte TAG_Byte = 1;
    const byte TAG_Short = 2;
    const byte TAG_Int = 3;
    const byte TAG_Long = 4;
    const byte TAG_Float = 5;
    const byte TAG_Double = 6;
    const byte TAG_Byte_Array = 7;
    const byte TAG_String = 8;
    const byte TAG_List = 9;
    const byte TAG_Compound = 10;
    const byte TAG_Int_Array = 11;

    /// <summary>
    /// Cursor into read that every reader method advances; skips can move it past the end, and
    /// reads from there yield 0.
    /// </summary>
    int read_pos;
    /// <summary>
    /// Only the value "level" turns on extraction of the player Pos list.
    /// </summary>
    string read_type;

    /// <summary>
    /// Parallel arrays holding the completed sections; only the first read_chunk_section_count
    /// entries are valid.
    /// </summary>
    public int[] read_chunk_section_z = new int[16];
    public int[] read_chunk_section_id_pos = new int[16];
    public int[] read_chunk_section_data_pos = new int[16];
    public int read_chunk_section_current_z;
    /// <summary>
    /// -1 means that part of the section currently being assembled has not been seen yet.
    /// </summary>
    public int read_chunk_section_current_id_pos;
    public int read_chunk_section_current_data_pos;
    public int read_chunk_section_count;

    public byte[] read;
    public int read_spawn_x;
    public int read_spawn_y;
    public int read_spawn_z;
    public int read_chunk_x;
    public int read_chunk_y;
    public int read_chunk_z;
    public double read_player_x;
    public double read_player_y;
    public double read_player_z;

    /// <summary>
    /// decompress 1 means GZip, 2 means zlib, and any other value uses the bytes as they are.
    /// </summary>
    public void Start(string type, byte[] bytes, byte decompress) {
      if (decompress == 1) {
        read = GZIPDecompress(bytes);
      } else if (decompress == 2) {
        read = ZLIBDecompress(bytes);
      } else {
        read = bytes;
      }
      read_pos = 0;
      read_type = type;

      read_spawn_x = 0;
      read_spawn_y = 0;
      read_spawn_z = 0;
      read_chunk_x = 0;
      read_chunk_y = 0;
      read_chunk_z = 0;

      read_player_x = 0;
      read_player_y = 0;
      read_player_z = 0;

      read_chunk_section_current_z = -1;
      read_chunk_section_current_id_pos = -1;
      read_chunk_section_current_data_pos = -1;
      read_chunk_section_count = 0;
    }

    /// <summary>
    /// Commits the section being assembled once its Y, Blocks and Data values are all set, so those
    /// tags may arrive in any order. It is called before and after each of them is stored.
    /// </summary>
    public void CheckSection() {
      if (read_chunk_section_current_z < 0 || read_chunk_section_current_id_pos < 0 || read_chunk_section_current_data_pos < 0) {
        return;
      }
      // When all 16 slots are used, the finished section is dropped, but its values are still
      // cleared so the next section starts empty.
      if (read_chunk_section_count >= read_chunk_section_z.Length) {
        read_chunk_section_current_z = -1;
        read_chunk_section_current_id_pos = -1;
        read_chunk_section_current_data_pos = -1;
        return;
      }
      read_chunk_section_z[read_chunk_section_count] = read_chunk_section_current_z;
      read_chunk_section_id_pos[read_chunk_section_count] = read_chunk_section_current_id_pos;
      read_chunk_section_data_pos[read_chunk_section_count] = read_chunk_section_current_data_pos;
      read_chunk_section_current_z = -1;
      read_chunk_section_current_id_pos = -1;
      read_chunk_section_current_data_pos = -1;
      read_chunk_section_count++;
    }

    /// <summary>
    /// Reads the whole GZip stream in 4096-byte chunks into one array.
    /// </summary>
    byte[] GZIPDecompress(byte[] bytes) {
      using (GZipStream zip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)) {
        byte[] buffer = new byte[4096];
        using (MemoryStream output = new MemoryStream()) {
          int iRead = 0;
          do {
            iRead = zip.Read(buffer, 0, buffer.Length);
            if (iRead > 0) {
              output.Write(buffer, 0, iRead);
            }
          } while (iRead > 0);
          return output.ToArray();
        }
      }
    }

    byte[] ZLIBDecompress(byte[] bytes) {
      // Starts two bytes in to pass over the zlib header, because DeflateStream only reads raw
      // deflate data.
      using (DeflateStream zip = new DeflateStream(new MemoryStream(bytes, 2, bytes.Length - 2), CompressionMode.Decompress)) {
        using (MemoryStream output = new MemoryStream()) {
          zip.CopyTo(output);
          return output.ToArray();
        }
      }
    }

    /// <summary>
    /// A negative length or one past the remaining bytes jumps to the end. For example, with 100
    /// bytes and read_pos 90, Skip(20) sets read_pos to 100.
    /// </summary>
    void Skip(long len) {
      if (len < 0 || len > (long)read.Length - read_pos) {
        read_pos = read.Length;
      } else {
        read_pos += (int)len;
      }
    }

    public byte ReadTAG_Byte() {
      // Out-of-range reads return 0, which equals TAG_End, so a truncated buffer ends compound
      // parsing instead of throwing.
      if (read_pos < 0 || read_pos >= read.Length) {
        return 0;
      }
      byte ret = read[read_pos];
      read_pos++;
      return ret;
    }

    /// <summary>
    /// The array is filled back to front so big-endian stream bytes reach BitConverter in
    /// little-endian order. For example, 0x01 0x02 gives 258 on a little-endian host.
    /// </summary>
    public short ReadTAG_Short() {
      byte[] bytes = new byte[2];
      for (int i = 0; i < 2; i++) {
        bytes[1 - i] = this.ReadTAG_Byte();
      }
      return BitConverter.ToInt16(bytes, 0);
    }

    public int ReadTAG_Int() {
      byte[] bytes = new byte[4];
      for (int i = 0; i < 4; i++) {
        bytes[3 - i] = this.ReadTAG_Byte();
      }
      return BitConverter.ToInt32(bytes, 0);
    }

    public long ReadTAG_Long() {
      byte[] bytes = new byte[8];
      for (int i = 0; i < 8; i++) {
        bytes[7 - i] = this.ReadTAG_Byte();
      }
      return BitConverter.ToInt64(bytes, 0);
    }

    public float ReadTAG_Float() {
      byte[] bytes = new byte[4];
      for (int i = 0; i < 4; i++) {
        bytes[3 - i] = this.ReadTAG_Byte();
      }
      return BitConverter.ToSingle(bytes, 0);
    }

    public double ReadTAG_Double() {
      byte[] bytes = new byte[8];
      for (int i = 0; i < 8; i++) {
        bytes[7 - i] = this.ReadTAG_Byte();
      }
      return BitConverter.ToDouble(bytes, 0);
    }

    /// <summary>
    /// The length is a signed short, so a negative value yields an empty string. Each byte becomes
    /// one char with no UTF-8 decoding.
    /// </summary>
    public String ReadTAG_String() {
      int len = this.ReadTAG_Short();
      String str = "";
      for (int i = 0; i < len; i++) {
        str += (char)this.ReadTAG_Byte();
      }
      return str;
    }

    /// <summary>
    /// Consumes one unnamed list element of the given type, mostly by skipping it.
    /// </summary>
    public void ReadTAG_List(byte type) {
      switch (type) {
        case TAG_Byte:
          // Fixed-size payloads are skipped without a bounds check; later reads past the end
          // return 0.
          read_pos += 1;
          break;
        case TAG_Short:
          read_pos += 2;
          break;
        case TAG_Int:
          read_pos += 4;
          break;
        case TAG_Long:
          read_pos += 8;
          break;
        case TAG_Float:
          read_pos += 4;
          break;
        case TAG_Double:
          read_pos += 8;
          break;
        case TAG_Byte_Array: {
          int len = this.ReadTAG_Int();
          this.Skip(len);
          break;
        }
        case TAG_String: {
          int len = this.ReadTAG_Short();
          this.Skip(len);
          break;
        }
        // A nested list carries its own element type and count.
        case TAG_List: {
          byte type2 = this.ReadTAG_Byte();
          int len = this.ReadTAG_Int();
          for (int c = 0; c < len; c++) {
            // Stops counting through a large length once the buffer is exhausted.
            if (read_pos >= read.Length) {
              break;
            }
            this.ReadTAG_List(type2);
          }
          break;
        }
        case TAG_Compound:
          this.ReadTAG_Compound();
          break;
        case TAG_Int_Array:
          // The length is widened to long before multiplying by 4, so large counts cannot overflow
          // int.
          int tag_len = this.ReadTAG_Int();
          this.Skip((long)tag_len * 4);
          break;
      }
    }

    /// <summary>
    /// Reads named tags until TAG_End, each as a type byte, a name string, then a payload.
    /// </summary>
    public void ReadTAG_Compound() {
      while (true) {
      byte type = this.ReadTAG_Byte();
      if (type == TAG_End) {
        return;
      }
      var name = this.ReadTAG_String();

      switch (type) {
        //SECTION
        //Byte Y
        //ByteArray Blocks
        //ByteArray Data
        case TAG_Byte:
          // Only a byte named Y is captured; it is read unsigned, so it is 0 to 255 and therefore
          // marks the value as set.
          if (name == "Y") {
            this.CheckSection();
            read_chunk_section_current_z = this.ReadTAG_Byte();
            this.CheckSection();
          } else {
            read_pos += 1;
          }
          break;
        case TAG_Short:
          read_pos += 2;
          break;
        case TAG_Int:
          // SpawnY is stored in read_spawn_z and SpawnZ in read_spawn_y.
          if (name == "SpawnX") {
            read_spawn_x = this.ReadTAG_Int();
          } else if (name == "SpawnY") {
            read_spawn_z = this.ReadTAG_Int();
          } else if (name == "SpawnZ") {
            read_spawn_y = this.ReadTAG_Int();
          } else if (name == "xPos") {
            read_chunk_x = this.ReadTAG_Int();
          } else if (name == "zPos") {
            read_chunk_y = this.ReadTAG_Int();
          } else {
            read_pos += 4;
          }
          break;
        case TAG_Long:
          read_pos += 8;
          break;
        case TAG_Float:
          read_pos += 4;
          break;
        case TAG_Double:
          read_pos += 8;
          break;
        //SECTION
        //Byte Y
        //ByteArray Blocks
        //ByteArray Data
        case TAG_Byte_Array: {
          int len = this.ReadTAG_Int();
          // The recorded position is the first payload byte, just after the length. For example,
          // if the length ends at offset 500, id_pos is 500 and then len bytes are skipped.
          if (name == "Blocks") {
            this.CheckSection();
            read_chunk_section_current_id_pos = read_pos;
            this.CheckSection();
          } else if (name == "Data") {
            this.CheckSection();
            read_chunk_section_current_data_pos = read_pos;
            this.CheckSection();
          }
          this.Skip(len);
          break;
        }
        case TAG_String: {
          int len = this.ReadTAG_Short();
          this.Skip(len);
          break;
        }
        case TAG_List: {
          byte type2 = this.ReadTAG_Byte();
          int len = this.ReadTAG_Int();
          // Reads three doubles, putting the second in read_player_z and the third in
          // read_player_y.
          if (name == "Pos" && read_type == "level") {
            read_player_x = this.ReadTAG_Double();
            read_player_z = this.ReadTAG_Double();
            read_player_y = this.ReadTAG_Double();
          } else {
            for (int c = 0; c < len; c++) {
              if (read_pos >= read.Length) {
                break;
              }
              this.ReadTAG_List(type2);
            }
          }
          break;
        }
        case TAG_Compound:
          this.ReadTAG_Compound();
          break;
        case TAG_Int_Array:
          // As in list elements, the widened length times 4 bytes is skipped.
          int tag_len = this.ReadTAG_Int();
          this.Skip((long)tag_len * 4);
          break;
      }
      }
    }
  }
}
