using System;
using System.IO;
using System.Reflection.PortableExecutable;

namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   Reads the PE header of an executable.
/// </summary>
public static class PortableExecutable
{
   /// <summary>
   ///   The processor an executable is built for (PE machine type), or
   ///   <see langword="null" /> for another machine or a file that is no PE image.
   /// </summary>
   public static ToolArchitecture? TryReadArchitecture(string path)
   {
      try
      {
         using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
         using PEReader reader = new(stream);

         return reader.PEHeaders.CoffHeader.Machine switch
         {
            Machine.I386 => ToolArchitecture.X86,
            Machine.Amd64 => ToolArchitecture.X64,
            Machine.Arm64 => ToolArchitecture.Arm64,
            _ => null
         };
      }
      catch (Exception exception) when (exception is BadImageFormatException or IOException or UnauthorizedAccessException)
      {
         return null;
      }
   }
}
