/*
 * Builds a JWTService through dependency injection over in-memory repositories that hold one small
 * set of rows, then checks its logins, refresh, licence check and E. Each test calls Build and
 * gets a new provider. The rows are laid out so that each operator code takes one path: a full
 * teacher, a missing staff row, a missing base row, a missing job row, and three kinds of empty
 * job. The tests read the tokens back with JwtSecurityTokenHandler to check their claims.
 */
using CN.AspNetCore.Utility.Jwt;
using CN.URS.Domain.PBs;
using CN.URS.Domain.SYSs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace URS_PU_Verify_N.Tests
{
    public class JWTServiceTests
    {
        /// <summary>
        /// The refresh test validates signatures with this same key, so the two must match or
        /// ValidateToken fails.
        /// </summary>
        private const string SecurityKey = "test-security-key-of-at-least-32-characters";
        /// <summary>
        /// Post id of the teachers' post: staff 1, 5 and 6 are on it, and staff 2, 4 and 7 are on
        /// post 8.
        /// </summary>
        private const int TeacherGw = 100000001;

        private static IJWTService Build()
        {
            var company = new PB_COMPANY { IACCID = 1, CCPNAME = "示范公司-总部" };
            // Every base row shares the one company row, and there are no base rows for ISTID 3 or
            // 4.
            SYS_BASE Base(int istid) => new SYS_BASE { ISTID = istid, IACCID = 1, ICPID = 2, IZGS = 1, CSTCODE = "S" + istid, CSTNAME = "职员" + istid, PB_COMPANY = company };
            var bases = new[] { Base(1), Base(2), Base(5), Base(6), Base(7) };
            // No staff row has ISTID 3, so operator NOSTAFF gets a null PB_STAFF. Staff 4 has no
            // SYS_BASE and no base row, which gives the NOBASE case.
            var staffs = new[]
            {
                new PB_STAFF { ISTID = 1, ISTEACHER = 1, IGWID = TeacherGw, SYS_BASE = bases[0] },
                new PB_STAFF { ISTID = 2, ISTEACHER = 0, IGWID = 8, SYS_BASE = bases[1] },
                new PB_STAFF { ISTID = 4, ISTEACHER = 0, IGWID = 8 },
                new PB_STAFF { ISTID = 5, ISTEACHER = 1, IGWID = TeacherGw, SYS_BASE = bases[2] },
                new PB_STAFF { ISTID = 6, ISTEACHER = 0, IGWID = TeacherGw, SYS_BASE = bases[3] },
                new PB_STAFF { ISTID = 7, ISTEACHER = 1, IGWID = 8, SYS_BASE = bases[4] },
            };
            // Links the operator to its staff row by ISTID. Every operator gets password pw and
            // BDELETE N, so the logins differ only in code.
            PB_OPERATOR Oper(int id, string code, int istid, int igwid) => new PB_OPERATOR { IOPERID = id, COPERCODE = code, COPERNAME = code + "名", CPASS = "pw", ISTID = istid, IOPERTYPE = 2, IGWID = igwid, BDELETE = "N", PB_STAFF = staffs.FirstOrDefault(s => s.ISTID == istid) };
            var services = new ServiceCollection();
            // The access and refresh audiences are different, which lets the tests tell the two
            // kinds of token apart. The expiries are 30 and 600 minutes.
            services.Configure<JWTTokenOptions>(o =>
            {
                o.Issuer = "urs"; o.AccessTokenAudience = "access"; o.RefreshTokenAudience = "refresh";
                o.AccessTokenExpiresMinutes = 30; o.RefreshTokenExpiresMinutes = 600; o.SecurityKey = SecurityKey;
            });
            // Registers one singleton repository for each entity type, keyed as IRepository<T,
            // TKey>. Calling it with no rows registers an empty table.
            void Rows<T, TKey>(params T[] rows) => services.AddSingleton<IRepository<T, TKey>>(new InMemoryRepository<T, TKey>(rows));
            Rows<PB_OPERATOR, int>(Oper(11, "T01", 1, TeacherGw), Oper(12, "A01", 2, 8), Oper(13, "NOSTAFF", 3, 8), Oper(14, "NOBASE", 4, 8), Oper(15, "NOJB", 5, TeacherGw), Oper(16, "A02", 6, TeacherGw), Oper(17, "T02", 7, 8));
            Rows<PB_STAFF, int>(staffs);
            Rows<SYS_BASE, int>(bases);
            // Only staff 1 and 7 have job rows, and the row for staff 7 has no CJOB. Staff 5
            // (NOJB) has no job row.
            Rows<SYS_INFOJB, int>(new SYS_INFOJB { ISTID = 1, CJOB = "讲师" }, new SYS_INFOJB { ISTID = 7 });
            Rows<PB_GW, int>(new PB_GW { IGWID = TeacherGw, CGWCODE = "JS", CGWNAME = "教师" }, new PB_GW { IGWID = 8, CGWCODE = "XZ", CGWNAME = "行政" });
            Rows<PB_COMPANY, int>(company);
            // Each ticket tk-N maps to operator N, so OALogin can be checked for every operator.
            Rows<PB_OALogin, string>(new PB_OALogin { ticket = "tk-11", IOPERID = 11 }, new PB_OALogin { ticket = "tk-12", IOPERID = 12 },
                new PB_OALogin { ticket = "tk-13", IOPERID = 13 }, new PB_OALogin { ticket = "tk-14", IOPERID = 14 }, new PB_OALogin { ticket = "tk-15", IOPERID = 15 },
                new PB_OALogin { ticket = "tk-16", IOPERID = 16 }, new PB_OALogin { ticket = "tk-17", IOPERID = 17 });
            // Registered with no rows.
            Rows<PB_WEBLOGINCHECK, string>();
            services.AddTransient<IJWTService, JWTService>();
            return services.BuildServiceProvider().GetRequiredService<IJWTService>();
        }

        /// <summary>
        /// Reads the token without checking its signature or lifetime. First throws if the claim is
        /// missing, which fails the test.
        /// </summary>
        private static string Claim(Token token, string type)
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(token.TokenContent).Claims.First(c => c.Type == type).Value;
        }

        [Fact]
        public async Task Login_TeacherSignsInWithClaimsFromTheRows()
        {
            var result = await Build().Login("T01", "pw");

            Assert.Equal(200, result.code);
            var access = result.data.AccessToken;
            Assert.Equal("11", Claim(access, "IOPERID"));
            // The claim is expected to be 示范公司, while UserInfo below carries the whole CCPNAME
            // 示范公司-总部, so the claim and the user info differ for the same company row.
            Assert.Equal("示范公司", Claim(access, "CACCNAME"));
            Assert.Equal("教师", Claim(access, "CGWNAME"));
            Assert.Equal("讲师", Claim(access, "CJOB"));
            Assert.Equal("access", Claim(access, "aud"));
            Assert.Equal("refresh", Claim(result.data.RefreshToken, "aud"));
            Assert.Contains("\"CJOB\":\"讲师\"", result.data.UserInfo);
            Assert.Contains("\"CCPNAME\":\"示范公司-总部\"", result.data.UserInfo);
        }

        [Fact]
        public async Task Login_RefusesWithTheMessageOfEachMissingRow()
        {
            var service = Build();
            // Each call stops at a different step. The messages are compared exactly, so any
            // change in their wording breaks this test.
            Assert.Equal("操作员编码或密码不正确！", (await service.Login("T01", "wrong")).message);
            Assert.Equal("根据操作员配置的职员，未找到对应的职员信息！", (await service.Login("NOSTAFF", "pw")).message);
            Assert.Equal("根据操作员配置的职员，未找到配置信息！", (await service.Login("NOBASE", "pw")).message);
            var noJob = await service.Login("NOJB", "pw");
            // A teacher on the teachers' post with no job row (staff 5) is refused with code 500
            // and no tokens. The job-less cases in the later test still sign in.
            Assert.Equal(500, noJob.code);
            Assert.Equal("在员工个人信息中未找到对应的员工信息！", noJob.message);
            Assert.Null(noJob.data);
        }

        [Fact]
        public async Task OALogin_SignsInTheTicketsOperatorAndRefusesAnUnknownTicket()
        {
            var service = Build();
            var result = await service.OALogin("T01", "tk-11");
            Assert.Equal(200, result.code);
            Assert.Equal("T01", Claim(result.data.AccessToken, "COPERCODE"));
            Assert.Equal("讲师", Claim(result.data.AccessToken, "CJOB"));

            // A ticket with no PB_OALogin row is refused with code 500.
            var unknown = await service.OALogin("T01", "no-such-ticket");
            Assert.Equal(500, unknown.code);
            Assert.Equal("未找到OA课题标识对应的操作员，请联系系统管理员！", unknown.message);
            // In each of these calls the code matches the ticket's operator, so they check only
            // the missing rows and not a mismatch.
            Assert.Equal("根据OA课题标识找到的操作员编码，未找到操作员对应的职员信息，请联系系统管理员！", (await service.OALogin("NOSTAFF", "tk-13")).message);
            Assert.Equal("根据操作员关联的职员信息未找到对应的系统信息，请联系系统管理员！", (await service.OALogin("NOBASE", "tk-14")).message);
            Assert.Equal("在员工的信息中未找到对应的个人信息，请联系系统管理员！", (await service.OALogin("NOJB", "tk-15")).message);
        }

        [Fact]
        public async Task NonTeacherAndTeacherWithoutJob_SignInWithAnEmptyJob()
        {
            var service = Build();
            // a non-teacher, a non-teacher on the teachers' post, a teacher whose SYS_INFOJB row has no CJOB
            foreach (var (code, ticket) in new[] { ("A01", "tk-12"), ("A02", "tk-16"), ("T02", "tk-17") })
            {
                var login = await service.Login(code, "pw");
                var oaLogin = await service.OALogin(code, ticket);

                Assert.Equal(200, login.code);
                // CJOB is expected to be present and empty, because Claim would throw if it were
                // missing.
                Assert.Equal("", Claim(login.data.AccessToken, "CJOB"));
                Assert.Equal(200, oaLogin.code);
                Assert.Equal("", Claim(oaLogin.data.AccessToken, "CJOB"));
            }
        }

        [Fact]
        public async Task RefreshToken_GivesAnAccessTokenForARefreshTokenOnly()
        {
            var service = Build();
            var tokens = (await service.Login("T01", "pw")).data;

            // The token is passed with its Bearer prefix, as in an authorization header.
            var result = await service.RefreshToken("Bearer " + tokens.RefreshToken.TokenContent);

            Assert.Equal(200, result.code);
            // Default validation also checks signature and lifetime. Because the audience must be
            // access, the new token has to be an access token.
            var parameters = new TokenValidationParameters
            {
                ValidIssuer = "urs",
                ValidAudience = "access",
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(SecurityKey)),
            };
            var principal = new JwtSecurityTokenHandler().ValidateToken(result.data.TokenContent, parameters, out _);
            Assert.Equal("讲师", principal.FindFirst("CJOB").Value);
            // Passing an access token must throw a SecurityTokenException or a subtype of it,
            // rather than return a result with an error code.
            await Assert.ThrowsAnyAsync<SecurityTokenException>(() => service.RefreshToken("Bearer " + tokens.AccessToken.TokenContent));
        }

        [Fact]
        public void IsCanLogin_RefusesWithoutAValidLicence()
        {
            // The test expects no Licence folder to exist in the base directory at first. Without
            // one, the first entry is the message and every other entry is empty.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Licence");
            var service = Build();
            string[] missing = service.IsCanLogin();
            Assert.Equal("未检测到授权信息。", missing[0]);
            Assert.All(missing.Skip(1), Assert.Empty);

            Directory.CreateDirectory(dir);
            try
            {
                // These bytes cannot be a licence. The first entry must then be some other
                // non-empty message, and its exact text is not checked.
                File.WriteAllBytes(Path.Combine(dir, "licence.config"), Encoding.ASCII.GetBytes("not a licence, just junk bytes"));
                string[] junk = service.IsCanLogin();
                Assert.NotEqual("", junk[0]);
                Assert.NotEqual("未检测到授权信息。", junk[0]);
                Assert.All(junk.Skip(1), Assert.Empty);
            }
            finally
            {
                // Deleting the folder in finally keeps the junk file away from later runs that
                // share this output folder.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void E_EncryptsWithDes()
        {
            // A fixed expected string means E gives the same output for the same input on every
            // run.
            Assert.Equal("uwEQWD74rqs=", Build().E("abc"));
        }
    }
}
