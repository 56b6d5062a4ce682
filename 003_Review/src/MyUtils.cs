/*
 * Encodes text as ISO-8859-8 bytes, then decodes those bytes as UTF-8.
 */
using System.Text;

#pragma warning disable SYSLIB0001
namespace Review {
  public static class MyUtils {
    public static string RemoveDiacritic(string text) {
      byte[] bytes = Encoding.GetEncoding("ISO-8859-8").GetBytes(text);
      return Encoding.UTF8.GetString(bytes);
    }
  }
}
