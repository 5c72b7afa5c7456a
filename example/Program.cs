/*
 * Prints spawn and player position for each non-.mca file and, for .mca files, walks the
 * 1024-entry header and prints each present chunk's position and per-section count of nonzero
 * block bytes.
 */
using System;
using System.IO;
using import;

namespace example {
  class Program {
    static void Main(string[] args) {
      NBTreader reader = new NBTreader();
      foreach (string file in args) {
        byte[] bytes = File.ReadAllBytes(file);
        if (!file.EndsWith(".mca")) {
          reader.Start("level", bytes, 1);
          reader.ReadTAG_Compound();
          Console.WriteLine(file + ": spawn " + reader.read_spawn_x + " " + reader.read_spawn_y + " " + reader.read_spawn_z
            + ", player " + reader.read_player_x + " " + reader.read_player_y + " " + reader.read_player_z);
          continue;
        }
        for (int i = 0; i < 1024; i++) {
          // Each 4-byte header entry's top 3 bytes give the chunk's start in 4096-byte sectors,
          // e.g. 00 00 02 gives byte 8192; zero marks an absent chunk.
          int offset = (bytes[i * 4] << 16 | bytes[i * 4 + 1] << 8 | bytes[i * 4 + 2]) * 4096;
          if (offset == 0) {
            continue;
          }
          // The big-endian length counts the compression-type byte after it, hence len - 1 bytes
          // copied from offset + 5 and that byte passed as the mode.
          int len = bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
          byte[] data = new byte[len - 1];
          Array.Copy(bytes, offset + 5, data, 0, len - 1);
          reader.Start("chunk", data, bytes[offset + 4]);
          reader.ReadTAG_Compound();
          Console.WriteLine(file + ": chunk " + reader.read_chunk_x + " " + reader.read_chunk_y);
          for (int s = 0; s < reader.read_chunk_section_count; s++) {
            int blocks = 0;
            for (int b = 0; b < 4096; b++) {
              // Scans 4096 bytes from where this section's Blocks payload begins in the reader's
              // buffer.
              if (reader.read[reader.read_chunk_section_id_pos[s] + b] != 0) {
                blocks++;
              }
            }
            Console.WriteLine("  section " + reader.read_chunk_section_z[s] + ": " + blocks + " blocks");
          }
        }
      }
    }
  }
}
