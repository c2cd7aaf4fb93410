using System;
using System.IO;
using System.Text;

namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   The state reports of a package download.
/// </summary>
public static class Download
{
   /// <summary>
   ///   Where a download stands.
   /// </summary>
   public enum ResultEnum
   {
      Running,
      Success,
      Error,
      Cancelled
   }


   /// <summary>
   ///   One report: the state and, while <see cref="ResultEnum.Running" />, the byte
   ///   counts (-1 otherwise).
   /// </summary>
   public sealed class Progress(ResultEnum result, long total, long done)
   {
      public ResultEnum Result { get; } = result;

      /// <summary>
      ///   The downloaded share in whole percent; 0 while the total is not known.
      /// </summary>
      public int ProgressValue => total <= 0 ? 0 : (int)(done * 100 / total);
   }
}


/// <summary>
///   The User-Agent the feed requests send: product tokens and comments as RFC 9110
///   section 10.1.5 has them.
/// </summary>
public static class LiveUpdateUserAgent
{
   /// <summary>
   ///   The User-Agent of a client that names no product.
   /// </summary>
   public const string Default = "MelsaRa-LiveUpdate/1.0";


   /// <summary>
   ///   <c>name/version (productName)</c>, with whatever the value may not hold replaced
   ///   or escaped - the result is always <see cref="IsValid" />.
   /// </summary>
   public static string Build(string name, Version? version, string productName)
   {
      StringBuilder text = new();

      foreach (char c in name ?? string.Empty)
      {
         text.Append(IsTokenChar(c) ? c : '-');
      }

      string token = text.ToString().Trim('-');

      if (token.Length == 0)
      {
         return Default;
      }

      text.Clear().Append(token);

      if (version != null)
      {
         text.Append('/').Append(version);
      }

      if (!string.IsNullOrWhiteSpace(productName))
      {
         text.Append(" (");

         foreach (char c in productName.Trim())
         {
            if (c is '(' or ')' or '\\')
            {
               text.Append('\\').Append(c);
            }
            else
            {
               text.Append(IsCommentChar(c) ? c : '_');
            }
         }

         text.Append(')');
      }

      return text.ToString();
   }


   /// <summary>
   ///   Is <paramref name="value" /> a product token, followed by product tokens or
   ///   comments, each separated by white space (ASCII only)?
   /// </summary>
   public static bool IsValid(string? value)
   {
      if (string.IsNullOrEmpty(value))
      {
         return false;
      }

      int i = 0;

      if (!ReadProduct(value, ref i))
      {
         return false;
      }

      while (i < value.Length)
      {
         int start = i;

         while (i < value.Length && value[i] is ' ' or '\t')
         {
            i++;
         }

         if (i == start || i == value.Length)
         {
            return false;
         }

         if (!(value[i] == '(' ? ReadComment(value, ref i) : ReadProduct(value, ref i)))
         {
            return false;
         }
      }

      return true;
   }


   private static bool ReadProduct(string value, ref int i)
   {
      if (!ReadToken(value, ref i))
      {
         return false;
      }

      if (i < value.Length && value[i] == '/')
      {
         i++;
         return ReadToken(value, ref i);
      }

      return true;
   }


   private static bool ReadToken(string value, ref int i)
   {
      int start = i;

      while (i < value.Length && IsTokenChar(value[i]))
      {
         i++;
      }

      return i > start;
   }


   /// <summary>
   ///   A comment from its <c>(</c> on: nested comments and quoted pairs allowed.
   /// </summary>
   private static bool ReadComment(string value, ref int i)
   {
      int depth = 0;

      for (; i < value.Length; i++)
      {
         char c = value[i];

         if (c == '(')
         {
            depth++;
         }
         else if (c == ')')
         {
            if (--depth == 0)
            {
               i++;
               return true;
            }
         }
         else if (c == '\\')
         {
            if (++i == value.Length || !(value[i] is '\t' or ' ' || (value[i] > ' ' && value[i] < '\x7f')))
            {
               return false;
            }
         }
         else if (!IsCommentChar(c))
         {
            return false;
         }
      }

      return false;
   }


   private static bool IsTokenChar(char c)
   {
      return char.IsAsciiLetterOrDigit(c) || "!#$%&'*+-.^_`|~".Contains(c);
   }


   private static bool IsCommentChar(char c)
   {
      return c is '\t' or ' ' || (c > ' ' && c < '\x7f' && c is not '(' and not ')' and not '\\');
   }
}


/// <summary>
///   The directory packages are staged in.
/// </summary>
public static class StagingDirectory
{
   /// <summary>
   ///   Creates <paramref name="directory" /> if needed.
   /// </summary>
   /// <exception cref="ArgumentException">
   ///   <paramref name="directory" /> is not inside <paramref name="stagingRoot" />.
   /// </exception>
   /// <exception cref="IOException">
   ///   The directory cannot be created (a file of that name, no access ...).
   /// </exception>
   public static void Prepare(string stagingRoot, string directory)
   {
      string root = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string full = Path.GetFullPath(directory);

      if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
      {
         throw new ArgumentException($"{full} is not inside the staging directory {root}.", nameof(directory));
      }

      Directory.CreateDirectory(full);
   }
}
