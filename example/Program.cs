using CN.AspNetCore.Utility.Jwt;
using CN.URS.Domain.PBs;
using CN.URS.Domain.SYSs;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace URS_PU_Verify_N.Example
{
    // Plays the host application's part: registers the options and the repositories over the rows of a JSON data
    // file, resolves IJWTService and runs one call:
    // DATA.json login CODE PASSWORD | oalogin CODE TICKET | refresh "Bearer TOKEN" | iscanlogin | e TEXT
    public class Program
    {
        public static async Task Main(string[] args)
        {
            JObject data = JObject.Parse(File.ReadAllText(args[0]));
            var services = new ServiceCollection();
            services.Configure<JWTTokenOptions>(o => JsonConvert.PopulateObject(data["JWTTokenOptions"].ToString(), o));
            void Rows<T, TKey>() => services.AddSingleton<IRepository<T, TKey>>(new InMemoryRepository<T, TKey>(data[typeof(T).Name].ToObject<T[]>()));
            Rows<PB_OPERATOR, int>();
            Rows<PB_STAFF, int>();
            Rows<SYS_BASE, int>();
            Rows<SYS_INFOJB, int>();
            Rows<PB_GW, int>();
            Rows<PB_COMPANY, int>();
            Rows<PB_OALogin, string>();
            Rows<PB_WEBLOGINCHECK, string>();
            services.AddTransient<IJWTService, JWTService>();
            IJWTService service = services.BuildServiceProvider().GetRequiredService<IJWTService>();

            object result = args[1] switch
            {
                "login" => await service.Login(args[2], args[3]),
                "oalogin" => await service.OALogin(args[2], args[3]),
                "refresh" => await service.RefreshToken(args[2]),
                "iscanlogin" => service.IsCanLogin(),
                "e" => service.E(args[2]),
                _ => throw new ArgumentException("unknown call: " + args[1])
            };
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
        }
    }
}
