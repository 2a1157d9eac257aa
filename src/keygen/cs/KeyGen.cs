using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Security.Cryptography;

class MainClass
{

  private static Encoding fileEncoding = new UTF8Encoding();
  /// <summary>
  /// Add throws on a repeated key, so an input file that repeats a name ends in the generic catch
  /// with ERC_ERROR.
  /// </summary>
  private static SortedList Inputs = new SortedList();
  private static string KeyMIMEType;
  private static string KeyDisplayFileName;
  private static byte[] KeyData;

  /// <summary>
  /// A missing key and an empty value both come back as "", so the checks below treat them the
  /// same.
  /// </summary>
  public static string GetValue(string key)
  {
    if (Inputs.ContainsKey(key))
      return (string) Inputs[key];
    else
      return "";
  }

  public static void GenerateKey()
  {
    // The key is the MD5 of the UTF-8 bytes of a fixed prefix followed by REG_NAME, so it is
    // always 16 bytes. Changing the prefix, the encoding or the name changes every key.
    byte[] hashInput = fileEncoding.GetBytes("S.E.C.R.E.T" + GetValue("REG_NAME"));
    MD5 md5 = new MD5CryptoServiceProvider();
    KeyData = md5.ComputeHash(hashInput);
    KeyDisplayFileName = "key.bin";
    KeyMIMEType = "application/octet-stream";
  }

  public static void AddInputLine(string line)
  {
    int p = line.IndexOf('=');
    // Lines with no '=' or starting with '=' are skipped. The value is everything after the first
    // '=', so it may itself contain '='.
    if (p > 0)
    {
      string key = line.Remove(p, line.Length - p);
      string val = line.Substring(p + 1);
      // Empty values are dropped so that they read as missing.
      if (val.Length > 0)
        Inputs.Add(key, val);
    }
  }

  public static void ReadInput(string pathname)
  {
    Inputs.Clear();
    FileStream fs= new FileStream(pathname, FileMode.Open, FileAccess.Read, FileShare.Read);
    // A byte order mark, if present, overrides the UTF-8 default.
    StreamReader sr = new StreamReader(fs, fileEncoding, true);
    string line = sr.ReadLine();
    while (line != null)
    {
      AddInputLine(line.Trim());
      line = sr.ReadLine();
    }
    sr.Close();

    // sanity checks on input
    string enc = GetValue("ENCODING");
    if (enc != "UTF8")
      throw new KeyGenException("bad input encoding, expected UTF-8", KeyGenReturnCode.ERC_BAD_INPUT);
    string name = GetValue("REG_NAME");
    // Counts UTF-16 characters, not bytes.
    if (name.Length < 8)
      throw new KeyGenException("REG_NAME must have at least 8 characters", KeyGenReturnCode.ERC_BAD_INPUT);
  }

  public static void WriteOutput(string pathname, string data)
  {
    FileStream fs = new FileStream(pathname, FileMode.Create);
    using (StreamWriter sw = new StreamWriter(fs, fileEncoding))
    {
      sw.Write(data);
    }
  }

  public static void WriteOutputData(string pathname, byte[] data)
  {
    FileStream fs = new FileStream(pathname, FileMode.Create);
    using (BinaryWriter bw = new BinaryWriter(fs))
    {
      bw.Write(data);
    }
  }
  
  public static void Main(string[] args)
  {
    Console.WriteLine("C# example key generator");
    try 
    {
      if (args.Length == 3)
      {
        Console.Write("> reading input file: ");
        Console.WriteLine(args[0]);
        ReadInput(args[0]);
        Console.WriteLine("> processing ... ");
        GenerateKey();
        Console.WriteLine("> writing output files: ");
        // write metadata
        WriteOutput(args[1], KeyMIMEType + ":" + KeyDisplayFileName);
        // write user key
        WriteOutputData(args[2], KeyData);
        // set exit code of process
        Environment.ExitCode = (int) KeyGenReturnCode.ERC_SUCCESS_BIN;
      }
      else
      {
        Console.WriteLine("Usage: <input> <output1> <output2>");
        Environment.ExitCode = (int) KeyGenReturnCode.ERC_BAD_ARGS;
      }
    }
    catch (KeyGenException ex)
    {
      // print error message
      Console.WriteLine("* KeyGen Exception: " + ex.Message);

      // set exit code
      Environment.ExitCode = (int) ex.ERC;

      // write default output file
      try 
      {
        WriteOutput(args[1], ex.Message);
      }
      catch
      {
        // ignore problems writing error info
      }
    }
    catch (Exception ex)
    {
      // internal CLR error (e.g. runtime error)
      Environment.ExitCode = (int) KeyGenReturnCode.ERC_ERROR;
      Console.WriteLine("* CLR Exception: " + ex.Message);
      try 
      {
        WriteOutput(args[1], ex.Message);
      }
      catch
      {
        // ignore problems writing error info
      }
    }

    Console.WriteLine("ExitCode: {0}", Environment.ExitCode);
  }

  /// <summary>
  /// These numbers become the process exit code, so changing them changes what the caller sees.
  /// </summary>
  public enum KeyGenReturnCode
  {
    ERC_SUCCESS      = 0,    // operation successful
    ERC_SUCCESS_BIN  = 1,    // operation successful and generates binary files
    ERC_ERROR        = 10,   // generic error
    ERC_MEMORY       = 11,   // fatal, out of memory
    ERC_FILE_IO      = 12,   // fatal, problem with I/O files
    ERC_BAD_ARGS     = 13,   // bad invocation, usage: <prog> <input> <output1> <output2>
    ERC_BAD_INPUT    = 14,   // bad/corrupt input
    ERC_EXPIRED      = 15,   // request has expired
    ERC_INTERNAL     = 16    // internal KEYGEN error
  }

  public class KeyGenException : Exception 
  {
    public KeyGenReturnCode ERC;

    public KeyGenException(string message, KeyGenReturnCode e) : base(message)
    {
      ERC = e;
    }
  }

}
