// Stand-in for the maker's utility library CN.AspNetCore.Utility: only the members that JWTService calls.
// Cipher holds no licence key: GetK_RL() gives an algorithm with a fresh random key, so no licence file decrypts.
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace CN.AspNetCore.Utility
{
    public class ApiResult<T>
    {
        public int code { get; set; }
        public string message { get; set; }
        public T data { get; set; }
        public int pageindex { get; set; }
        public int pagesize { get; set; }
        public int totalcount { get; set; }
    }

    public class WarnLog : Exception
    {
        public WarnLog(string message) : base(message)
        {
        }
    }

    public static class Log
    {
        public static string GetErrorInfo(Exception ex)
        {
            return ex.Message;
        }
    }

    public static class JsonExtends
    {
        public static string ToJson(this object obj, Formatting formatting)
        {
            return JsonConvert.SerializeObject(obj, formatting);
        }
    }

    public static class Cipher
    {
        public static SymmetricAlgorithm GetK_RL()
        {
            return DES.Create();
        }

        public static string D(string strText, string strKey, string strIV)
        {
            using DES des = DES.Create();
            des.Key = Encoding.ASCII.GetBytes(strKey);
            des.IV = Encoding.ASCII.GetBytes(strIV);
            byte[] input = Convert.FromBase64String(strText);
            return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(input, 0, input.Length));
        }
    }
}
