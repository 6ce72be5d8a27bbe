/*
 * Issues signed JWT access and refresh tokens for operators and checks a local licence file before
 * login. Login and OALogin first find an operator row, either by code and password or through a
 * ticket row's IOPERID. They then read the staff, base, optional job-info and post tables in turn,
 * and return a 500 ApiResult with a message at the first lookup that comes back empty. The
 * collected fields go into a JSON-like UserInfo string and into a claim array, which CreateTokens
 * signs twice with HMAC-SHA256 using the options captured at construction. RefreshToken checks a
 * refresh token and issues only a new access token from its claims. IsCanLogin decrypts and parses
 * the licence and reports any failure in element 0 of its result instead of throwing.
 */
using CN.AspNetCore.Utility;
using CN.AspNetCore.Utility.Hardware;
using CN.AspNetCore.Utility.Jwt;
using CN.URS.Domain.PBs;
using CN.URS.Domain.SYSs;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Volo.Abp.Domain.Repositories;

namespace URS_PU_Verify_N
{
    /// <summary>
    /// Apart from m_sErrorNote, every field is assigned only in the constructor, so one instance
    /// reuses the same options value and repositories for all calls.
    /// </summary>
    public class JWTService : IJWTService
    {
        /// <summary>
        /// Holds the CurrentValue read at construction; CreateToken and RefreshToken take the
        /// issuer, audiences, lifetimes and signing key from this one object.
        /// </summary>
        private readonly JWTTokenOptions _jWTTokenOptions;
        /// <summary>
        /// Each repository is read through GetAllWithDetailsAsync and then filtered with LINQ; no
        /// method in this class writes through them.
        /// </summary>
        private IRepository<PB_OPERATOR, int> _operdal;
        private IRepository<PB_STAFF, int> _staffdal;
        private IRepository<SYS_BASE, int> _basedal;
        private IRepository<SYS_INFOJB, int> _infojbdal;
        private IRepository<PB_GW, int> _gwdal;
        private IRepository<PB_WEBLOGINCHECK, string> _WebLoginCheckDal;
        private IRepository<PB_COMPANY, int> _CompanyDal;
        private IRepository<PB_OALogin, string> _OaLoginDal;
        /// <summary>
        /// Only stores what is injected; no query runs until a login method is called.
        /// </summary>
        public JWTService(IOptionsMonitor<JWTTokenOptions> jWTTokenOptions, IRepository<PB_OPERATOR, int> operdal, IRepository<PB_STAFF, int> staffdal, IRepository<SYS_BASE, int> basedal, IRepository<SYS_INFOJB, int> infojbdal, IRepository<PB_GW, int> gwdal, IRepository<PB_WEBLOGINCHECK, string> WebLoginCheckDal, IRepository<PB_COMPANY, int> companyDal, IRepository<PB_OALogin, string> OaLoginDal)
        {
            _jWTTokenOptions = jWTTokenOptions.CurrentValue;
            _operdal = operdal; _staffdal = staffdal; _basedal = basedal;
            _infojbdal = infojbdal; _gwdal= gwdal; 
            _WebLoginCheckDal = WebLoginCheckDal;_CompanyDal = companyDal;
            _OaLoginDal = OaLoginDal;
        }

        /// <summary>
        /// RefreshToken uses this so that a refresh produces a new access token and no new refresh
        /// token.
        /// </summary>
        private Token CreateAccessToken(Claim[] claims)
        {
            return CreateToken(claims, TokenType.AccessToken);
        }
        /// <summary>
        /// Both tokens get the same claim array; CreateToken gives them different audiences and
        /// expiry times based on the token type.
        /// </summary>
        private Tokens CreateTokens(Claim[] claims)
        {
            Tokens tokens = new Tokens
            {
                AccessToken = CreateToken(claims, TokenType.AccessToken),
                RefreshToken = CreateToken(claims, TokenType.RefreshToken)
            };
            return tokens;
        }

        private Token CreateToken(Claim[] claims, TokenType tokenType)
        {
            // notBefore and expires use local time; the Expires value returned to the caller is
            // this local DateTime, not the UTC value written into the token.
            DateTime dtime = DateTime.Now;
            // With AccessTokenExpiresMinutes 30 and a call at 10:00, expires is 10:30. Any
            // TokenType other than AccessToken takes RefreshTokenExpiresMinutes.
            DateTime expires = dtime.Add(TimeSpan.FromMinutes(tokenType.Equals(TokenType.AccessToken) ? _jWTTokenOptions.AccessTokenExpiresMinutes : _jWTTokenOptions.RefreshTokenExpiresMinutes));
            // The audience is what separates the two token kinds: RefreshToken only accepts tokens
            // carrying RefreshTokenAudience, so an access token is rejected there as long as the
            // two configured audiences differ. The key is the UTF-8 bytes of SecurityKey, and
            // RefreshToken rebuilds it the same way to verify.
            var token = new JwtSecurityToken(
                issuer: _jWTTokenOptions.Issuer,
                audience: tokenType.Equals(TokenType.AccessToken) ? _jWTTokenOptions.AccessTokenAudience : _jWTTokenOptions.RefreshTokenAudience,
                claims,
                notBefore: dtime,
                expires: expires,
                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jWTTokenOptions.SecurityKey)), SecurityAlgorithms.HmacSha256)
            );
            // WriteToken serializes and signs the token into the compact header.payload.signature
            // text that goes into TokenContent.
            var jwtToken = new JwtSecurityTokenHandler().WriteToken(token);
            return new Token() { TokenContent = jwtToken, Expires = expires };
        }

        private Token RefreshToken()
        {
            return null;
        }

        /// <summary>
        /// The operator must match COPERCODE and CPASS exactly in the query. The checks then run in
        /// a fixed order, operator, staff, base, job info (teachers only) and post, and each nested
        /// else returns a 500 result naming the link that was missing.
        /// </summary>
        public virtual async Task<ApiResult<Tokens>> Login(string strOperCode, string strPassword)
        {
            // Where, Count and First are applied to the returned IQueryable, so every First() call
            // below runs the filtered query again rather than reusing a fetched row.
            IQueryable<PB_OPERATOR> query = await _operdal.GetAllWithDetailsAsync();
            query = query.Where(a => a.COPERCODE == strOperCode && a.CPASS == strPassword);
            IQueryable<PB_STAFF> query1 = null;
            IQueryable<SYS_BASE> query2 = null;
            IQueryable<SYS_INFOJB> query3 = null;

            IQueryable<PB_GW> query4 = null;

            string strCorpName = "";

            // Count() > 0 means at least one operator matched; if several match, every later
            // First() takes the first one and ignores the others.
            if (query !=null && query.Count() >0)
            {
                query1 = await _staffdal.GetAllWithDetailsAsync();
                // The predicate calls query.First() itself, so the staff row is looked up by the
                // first matched operator's ISTID.
                query1 = query1.Where(a => a.ISTID == query.First().ISTID);
                if(query1 !=null && query1.Count() > 0)
                {
                    query2 = await _basedal.GetAllWithDetailsAsync();
                    // The base row is looked up by the same operator ISTID and supplies IACCID,
                    // ICPID, ISTID, CSTCODE and CSTNAME to both UserInfo and the claims.
                    query2 = query2.Where(a => a.ISTID == query.First().ISTID);
                    if (query2 != null && query2.Count() > 0)
                    {
                        // Only staff with ISTEACHER 1 need a SYS_INFOJB row, which is the source
                        // of CJOB. For any other value that table is skipped and query3 stays
                        // null.
                        if (query1.First().ISTEACHER == 1)
                        {
                            query3 = await _infojbdal.GetAllWithDetailsAsync();
                            query3 = query3.Where(a => a.ISTID == query.First().ISTID);
                            if(query3 !=null && query3.Count() > 0)
                            {
                                query4 = await _gwdal.GetAllWithDetailsAsync();
                                // The post row is matched on the staff row's IGWID, not on the
                                // operator's IGWID.
                                query4 = query4.Where(a => a.IGWID == query1.First().IGWID);
                            }
                            else
                            {
                                return new ApiResult<Tokens> { code = 500, message = "在员工个人信息中未找到对应的员工信息！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 };
                            }
                        }
                        else
                        {
                            query4 = await _gwdal.GetAllWithDetailsAsync();
                            query4 = query4.Where(a => a.IGWID == query1.First().IGWID);
                        }
                    }
                    else
                    {
                        return new ApiResult<Tokens> { code = 500, message = "根据操作员配置的职员，未找到配置信息！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 };
                    }
                }
                else { return new ApiResult<Tokens> { code = 500, message = "根据操作员配置的职员，未找到对应的职员信息！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 };  }
            }
            else { return new ApiResult<Tokens> { code = 500, message = "操作员编码或密码不正确！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 }; }
            
            // Builds a one-element array by concatenation: numeric fields are written without
            // quotes and text fields inside quotes. For IACCID 5 and COPERCODE A01 the text begins
            // [{"IACCID":5 and contains ,"COPERCODE":"A01".
            string strUserInfo = "[{";
            strUserInfo = strUserInfo + "\"IACCID\":" + query2.First().IACCID + "";
            strUserInfo = strUserInfo + ",\"ICPID\":" + query2.First().ICPID + "";
            // IZGS and CCPNAME come through the operator's PB_STAFF.SYS_BASE navigation chain, not
            // from query2, so they need those navigation properties to be filled on the operator
            // row.
            strUserInfo = strUserInfo + ",\"IZGS\":" + query.First().PB_STAFF.SYS_BASE.IZGS + "";
            strUserInfo = strUserInfo + ",\"CCPNAME\":\"" + query.First().PB_STAFF.SYS_BASE.PB_COMPANY.CCPNAME + "\"";
            strUserInfo = strUserInfo + ",\"IOPERID\":" + query.First().IOPERID + "";
            strUserInfo = strUserInfo + ",\"COPERCODE\":\"" + query.First().COPERCODE + "\"";
            strUserInfo = strUserInfo + ",\"COPERNAME\":\"" + query.First().COPERNAME + "\"";
            strUserInfo = strUserInfo + ",\"ISTID\":" + query2.First().ISTID + "";
            strUserInfo = strUserInfo + ",\"CSTCODE\":\"" + query2.First().CSTCODE + "\"";
            strUserInfo = strUserInfo + ",\"CSTNAME\":\"" + query2.First().CSTNAME + "\"";
            strUserInfo = strUserInfo + ",\"IOPERTYPE\":" + query.First().IOPERTYPE + "";
            strUserInfo = strUserInfo + ",\"IGWID\":" + query4.First().IGWID + "";
            strUserInfo = strUserInfo + ",\"CGWCODE\":\"" + query4.First().CGWCODE + "\"";
            strUserInfo = strUserInfo + ",\"CGWNAME\":\"" + query4.First().CGWNAME + "\"";
            strUserInfo = strUserInfo + ",\"BOPERDEL\":\"" + query.First().BDELETE + "\"";
            // CJOB is added only when query3 holds a row, which happens only on the ISTEACHER 1
            // path, because that path has already returned 500 when no row exists.
            if (query3 != null && query3.Count() > 0) strUserInfo = strUserInfo + ",\"CJOB\":\"" + query3.First().CJOB + "\"";
            strUserInfo = strUserInfo + "}]";
            // These two Replace calls remove the two-character sequences }" and "{ wherever they
            // occur. The outer [{ and }] are kept because at those points the brace sits on the
            // other side of any quote.
            strUserInfo = strUserInfo.Replace("}\"", "");
            strUserInfo = strUserInfo.Replace("\"{", "");
            // CACCNAME uses the company matched on the base row's IACCID; if no company matches,
            // strCorpName stays empty and the claim is empty.
            IQueryable<PB_COMPANY> query5 = await _CompanyDal.GetAllWithDetailsAsync();
            query5 = query5.Where(a => a.IACCID == query2.First().IACCID);
            if (query5 != null && query5.Count() > 0) { strCorpName = query5.First().CCPNAME; }
            // Claim names and order match OALogin and SetLoginInfo. Role is Admin only for
            // IOPERTYPE 1 and User otherwise. CACCNAME keeps the text before the first hyphen, so
            // a company name AB-CD gives AB. CJOB is filled only when the staff and operator IGWID
            // both equal 100000001 or neither does, and a job row exists. With staff IGWID
            // 100000001 and operator IGWID 5, CJOB is empty.
            Claim[] claims = new[] {
                    new Claim(ClaimTypes.NameIdentifier,query.First().IOPERID.ToString()),//如果设置JwtRegisteredClaimNames.Sub，则HttpContext.User.Identity.Name就不是用户名而是IOPERID了，
                                                                                          //系统默认是IDENTITY，而这里设置了ClaimTypes.NameIdentifier，那么生成的token里就没有IDENTITY这个claim了，而会生成一个nameidentifier的claim，nameidentifier的值就是IOPERID的值。
                    new Claim(ClaimTypes.Role, query.First().IOPERTYPE==1?"Admin":"User" ), // 这个claim很重要，如果要AdminisTrator角色的用户才能访问的controller里面的方法用：[Authorize(Roles = "Admin")]；要User角色的用户才能访问的controller里面的方法用：[Authorize(Roles = "User")]
                    new Claim("IACCID",query2.First().IACCID.ToString()),
                    new Claim("CACCNAME",strCorpName.Split('-')[0]),
                    new Claim("ICPID",query2.First().ICPID==null?"":query2.First().ICPID.ToString()),
                    new Claim("IZGS",query.First().PB_STAFF.SYS_BASE.IZGS==null?"0":query.First().PB_STAFF.SYS_BASE.IZGS.ToString()),
                    new Claim("CCPNAME",query.First().PB_STAFF.SYS_BASE.PB_COMPANY.CCPNAME==null?"":query.First().PB_STAFF.SYS_BASE.PB_COMPANY.CCPNAME.ToString()),
                    new Claim("IOPERID",query.First().IOPERID.ToString()),
                    new Claim("COPERCODE",query.First().COPERCODE),
                    new Claim("COPERNAME",query.First().COPERNAME),
                    new Claim("ISTID",query2.First().ISTID.ToString()),
                    new Claim("CSTCODE",query2.First().CSTCODE),
                    new Claim("CSTNAME",query2.First().CSTNAME),
                    new Claim("IOPERTYPE",query.First().IOPERTYPE.ToString()),
                    new Claim("IGWID",query4.First().IGWID.ToString()),
                    new Claim("CGWCODE",query4.First().CGWCODE),
                    new Claim("CGWNAME",query4.First().CGWNAME),
                    new Claim("CLOCKCODE",""),
                    new Claim("BZ",E("zy.*" + strPassword + "sc20210423.*")),
                    new Claim("CJOB",  (query1.First().IGWID == 100000001 && query.First().IGWID ==100000001)   ? query3?.First().CJOB == null ? "" : query3.First().CJOB.ToString() : (query.First().IGWID == 100000001  ?   "" : (query1.First().IGWID!=100000001?(query3?.Count() > 0 ?   query3.First().CJOB?.ToString() ?? "" : "" ):  ""))  
                    ),
                };
                // Tokens are created only after every lookup has succeeded; UserInfo is attached
                // to the returned Tokens object and is not inside either JWT.
                var tokens = CreateTokens(claims);
                tokens.UserInfo = strUserInfo;
                return new ApiResult<Tokens> { code = 200, message = "", data = tokens, pageindex = 1, pagesize = 1, totalcount = 0 };
        }
        /// <summary>
        /// Differs from Login in how the operator is found: the IOPERID of the first PB_OALogin row
        /// whose ticket equals strTicket selects the operator, and no password is checked.
        /// </summary>
        public virtual async Task<ApiResult<Tokens>> OALogin(string strOperCode,string strTicket)
        {
            IQueryable<PB_OPERATOR> query =  await _operdal.GetAllWithDetailsAsync();
            query = query.Where(a => a.COPERCODE == strOperCode);
            IQueryable<PB_STAFF> query1=null;
            IQueryable<SYS_BASE> query2=null;
            IQueryable<SYS_INFOJB> query3=null;
            IQueryable<PB_GW> query4 = null;
            IQueryable<PB_COMPANY> query5 = null;
            IQueryable<PB_OALogin> query6 =null;
            query6 = await _OaLoginDal.GetAllWithDetailsAsync();
            query6 = query6.Where(o =>o.ticket==strTicket);
            string strCorpName = "";
            // An unknown ticket and a ticket whose IOPERID matches no operator both return the
            // same message, so a caller cannot tell these two failures apart.
            if (query6 != null && query6.Count() > 0) {
                PB_OALogin oaLogin = query6.First();
                query = await _operdal.GetAllWithDetailsAsync(); query = query.Where( o => o.IOPERID == oaLogin.IOPERID );
            }
            else {
                return new ApiResult<Tokens> { code = 500, message = "未找到OA课题标识对应的操作员，请联系系统管理员！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 }; 
            }
            if (query != null && query.Count() > 0) {
                query1 = await _staffdal.GetAllWithDetailsAsync();
                query1 = query1.Where(a => a.ISTID == query.First().ISTID);
                if (query1 != null && query1.Count() > 0)
                {
                    query2 = await _basedal.GetAllWithDetailsAsync();
                    query2 = query2.Where(a => a.ISTID == query.First().ISTID);
                    if (query2 != null && query2.Count() > 0) {
                        // The company name is fetched here, before the teacher branch, whereas
                        // Login fetches it after building UserInfo. It only feeds CACCNAME, so the
                        // order does not change the outcome.
                        query5 = await _CompanyDal.GetAllWithDetailsAsync();
                        query5 = query5.Where(a => a.IACCID == query2.First().IACCID );
                        if (query5 != null && query5.Count() > 0) strCorpName = query5.First().CCPNAME;

                        // Same teacher rule as Login: ISTEACHER 1 requires a SYS_INFOJB row, and
                        // other values go straight to the post lookup keyed on the staff IGWID.
                        if (query1.First().ISTEACHER == 1) {
                            query3 = await _infojbdal.GetAllWithDetailsAsync();
                            query3 = query3.Where(a => a.ISTID == query.First().ISTID);
                            if (query3 != null && query3.Count()>0) {
                                query4 = await _gwdal.GetAllWithDetailsAsync();
                                query4 = query4.Where(a => a.IGWID == query1.First().IGWID);
                            }
                            else{
                                return new ApiResult<Tokens> { code = 500, message = "在员工的信息中未找到对应的个人信息，请联系系统管理员！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 };
                            }
                        }
                        else{
                            query4 = await _gwdal.GetAllWithDetailsAsync();
                            query4 = query4.Where(a => a.IGWID == query1.First().IGWID);
                        }
                    }
                    else { 
                        return new ApiResult<Tokens> { code = 500, message = "根据操作员关联的职员信息未找到对应的系统信息，请联系系统管理员！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 }; 
                    }
                }
                else {
                    return new ApiResult<Tokens> { code = 500, message = "根据OA课题标识找到的操作员编码，未找到操作员对应的职员信息，请联系系统管理员！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 }; 
                }
            }
            else {
                return new ApiResult<Tokens> { code = 500, message = "未找到OA课题标识对应的操作员，请联系系统管理员！", data = null, pageindex = 1, pagesize = 1, totalcount = 0 }; 
            }
            // Builds UserInfo exactly as Login does, with the same field order and the same two
            // Replace passes.
            string strUserInfo = "[{";
            strUserInfo = strUserInfo + "\"IACCID\":" + query2.First().IACCID + "";
            strUserInfo = strUserInfo + ",\"ICPID\":" + query2.First().ICPID + "";
            strUserInfo = strUserInfo + ",\"IZGS\":" + query.First().PB_STAFF.SYS_BASE.IZGS + "";
            strUserInfo = strUserInfo + ",\"CCPNAME\":\"" + query.First().PB_STAFF.SYS_BASE.PB_COMPANY.CCPNAME + "\"";
            strUserInfo = strUserInfo + ",\"IOPERID\":" + query.First().IOPERID + "";
            strUserInfo = strUserInfo + ",\"COPERCODE\":\"" + query.First().COPERCODE + "\"";
            strUserInfo = strUserInfo + ",\"COPERNAME\":\"" + query.First().COPERNAME + "\"";
            strUserInfo = strUserInfo + ",\"ISTID\":" + query2.First().ISTID + "";
            strUserInfo = strUserInfo + ",\"CSTCODE\":\"" + query2.First().CSTCODE + "\"";
            strUserInfo = strUserInfo + ",\"CSTNAME\":\"" + query2.First().CSTNAME + "\"";
            strUserInfo = strUserInfo + ",\"IOPERTYPE\":" + query.First().IOPERTYPE + "";
            strUserInfo = strUserInfo + ",\"IGWID\":" + query4.First().IGWID + "";
            strUserInfo = strUserInfo + ",\"CGWCODE\":\"" + query4.First().CGWCODE + "\"";
            strUserInfo = strUserInfo + ",\"CGWNAME\":\"" + query4.First().CGWNAME + "\"";
            strUserInfo = strUserInfo + ",\"BOPERDEL\":\"" + query.First().BDELETE + "\"";
            if (query3 != null && query3.Count() > 0) strUserInfo = strUserInfo + ",\"CJOB\":\"" + query3.First().CJOB + "\"";
            strUserInfo = strUserInfo + "}]";
            strUserInfo = strUserInfo.Replace("}\"", "");
            strUserInfo = strUserInfo.Replace("\"{", "");

            // No password is supplied on this path, so BZ is built from the stored CPASS. E is
            // deterministic, so this gives the same BZ that Login produces for an operator whose
            // password matched.
            Claim[] claims = new[] {
                    new Claim(ClaimTypes.NameIdentifier,query.First().IOPERID.ToString()),//如果设置JwtRegisteredClaimNames.Sub，则HttpContext.User.Identity.Name就不是用户名而是IOPERID了，
                                                                                          //系统默认是IDENTITY，而这里设置了ClaimTypes.NameIdentifier，那么生成的token里就没有IDENTITY这个claim了，而会生成一个nameidentifier的claim，nameidentifier的值就是IOPERID的值。
                    new Claim(ClaimTypes.Role, query.First().IOPERTYPE==1?"Admin":"User" ), // 这个claim很重要，如果要AdminisTrator角色的用户才能访问的controller里面的方法用：[Authorize(Roles = "Admin")]；要User角色的用户才能访问的controller里面的方法用：[Authorize(Roles = "User")]
                    new Claim("IACCID",query2.First().IACCID.ToString()),
                    new Claim("CACCNAME",strCorpName.Split('-')[0]),
                    new Claim("ICPID",query2.First().ICPID==null?"":query2.First().ICPID.ToString()),
                    new Claim("IZGS",query.First().PB_STAFF.SYS_BASE.IZGS==null?"0":query.First().PB_STAFF.SYS_BASE.IZGS.ToString()),
                    new Claim("CCPNAME",query.First().PB_STAFF.SYS_BASE.PB_COMPANY.CCPNAME==null?"":query.First().PB_STAFF.SYS_BASE.PB_COMPANY.CCPNAME.ToString()),
                    new Claim("IOPERID",query.First().IOPERID.ToString()),
                    new Claim("COPERCODE",query.First().COPERCODE),
                    new Claim("COPERNAME",query.First().COPERNAME),
                    new Claim("ISTID",query2.First().ISTID.ToString()),
                    new Claim("CSTCODE",query2.First().CSTCODE),
                    new Claim("CSTNAME",query2.First().CSTNAME),
                    new Claim("IOPERTYPE",query.First().IOPERTYPE.ToString()),
                    new Claim("IGWID",query4.First().IGWID.ToString()),
                    new Claim("CGWCODE",query4.First().CGWCODE),
                    new Claim("CGWNAME",query4.First().CGWNAME),
                    new Claim("CLOCKCODE",""),
                    new Claim("BZ",E("zy.*" + query.First().CPASS + "sc20210423.*")),
                    new Claim("CJOB",  (query1.First().IGWID == 100000001 && query.First().IGWID ==100000001)   ? query3?.First().CJOB == null ? "" : query3.First().CJOB.ToString() : (query.First().IGWID == 100000001  ?   "" : (query1.First().IGWID!=100000001?(query3?.Count() > 0 ?   query3.First().CJOB?.ToString() ?? "" : "" ):  ""))  
                    )
                };
            // Same ending as Login: a new access and refresh pair, with UserInfo attached outside
            // the tokens.
            var tokens = CreateTokens(claims);
            tokens.UserInfo = strUserInfo;
            return new ApiResult<Tokens> { code = 200, message = "", data = tokens, pageindex = 1, pagesize = 1, totalcount = 0 };
        }
        /// <summary>
        /// Expects a value of the form Bearer plus a space plus the token; the first seven
        /// characters are dropped, so "Bearer abc.def.ghi" becomes "abc.def.ghi". A shorter string
        /// makes Substring throw, and a token that fails validation makes ValidateToken throw.
        /// Neither is caught, so these errors reach the caller as exceptions rather than as a 500
        /// ApiResult.
        /// </summary>
        public async Task<ApiResult<Token>> RefreshToken(string _strToken)
        {
            // ClockSkew is zero, so the refresh token is rejected exactly at its exp instead of
            // within the handler's default five-minute tolerance. The issuer, refresh audience and
            // key must all match what CreateToken wrote.
            var validationParameters = new TokenValidationParameters()
            {
                ValidateLifetime = true,
                ValidateAudience = true,
                ValidateIssuer = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = _jWTTokenOptions.Issuer,
                ValidAudience = _jWTTokenOptions.RefreshTokenAudience,
                IssuerSigningKey = new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jWTTokenOptions.SecurityKey)),
                ClockSkew = TimeSpan.Zero
            };
            var bearerheader = "Bearer";
            var strToken = _strToken.Substring(bearerheader.Length+1, _strToken.Length - (bearerheader.Length+1));
            var tokenHandler = new JwtSecurityTokenHandler();
            // The new access token is built from the claims on the validated principal, so it
            // carries the custom claims from the original login.
            ClaimsPrincipal principal = tokenHandler.ValidateToken(strToken, validationParameters, out SecurityToken validatedToken);
            ApiResult<Token> result = new ApiResult<Token>
            {
             code = 200,
             message ="",
             data =  CreateAccessToken(principal.Claims.ToArray()),
             pageindex = 1, pagesize = 1, totalcount = 0
            };
            return result;
        }

        #region 根据账户信息登录，并获取提取账户登录成功后的所有信息
        /// <summary>
        /// Takes user info already shaped as a JSON array, checks status flags on its first element
        /// and issues tokens. Any exception, WarnLog included, becomes a 500 ApiResult whose
        /// message is the exception text.
        /// </summary>
        private ApiResult<Tokens> SetLoginInfo(string strUserInfo,string strOperCode, string strPassword, string strCorpName, string strLockCode, bool blnAuto)
        {
            try
            {
                // JArray.Parse throws on text that is not a JSON array; the catch turns that into
                // the 500 result.
                JArray array=JArray.Parse(strUserInfo);
                string strMsg = "";
                if (array == null || array.Count <= 0)
                {
                    throw new Exception("用户名或密码错误，无法登录，请重新输入！");
                }
                // A missing key makes the JObject indexer return null, and the ToString call then
                // throws, which also ends in the 500 branch.
                string cstname = array[0]["CSTNAME"].ToString();
                int operType = Convert.ToInt32(array[0]["IOPERTYPE"]);
                // For IOPERTYPE 2 the staff must have BDELETE N, BLEAVE 0 and BOPER Y; the letter
                // checks ignore case after ToUpper.
                if (operType == 2) //当登录工号为老师时，需要额外判断以下参数
                {
                    if (array[0]["BDELETE"].ToString().ToUpper() != "N")
                    {
                        throw new WarnLog("职员(" + cstname + ")已停用，无法登录，请联系系统管理员处理！");
                    }
                    if (array[0]["BLEAVE"].ToString() != "0")
                    {
                        throw new WarnLog("职员(" + cstname + ")已经离职，无法登录，请联系系统管理员处理！");
                    }
                    if (array[0]["BOPER"].ToString().ToUpper() != "Y")
                    {
                        throw new WarnLog("职员(" + cstname + ")不是操作员，无法登录，请联系系统管理员处理！");
                    }
                }
                // This check applies to every operator type: BOPERDEL must be Y, ignoring case, or
                // login fails.
                if (array[0]["BOPERDEL"].ToString().ToUpper() != "Y")
                {
                    throw new WarnLog("操作员(" + cstname + ")未启用，无法登录，请联系系统管理员处理！");
                }
                int ioperid = Convert.ToInt32(array[0]["IOPERID"]);
                string coper = array[0]["COPERCODE"].ToString();
                string copername = array[0]["COPERNAME"].ToString();
                int istid = Convert.ToInt32(array[0]["ISTID"]);
                string cstcode = array[0]["CSTCODE"].ToString();

                Claim[] claims = new[] {
                    new Claim(ClaimTypes.NameIdentifier,ioperid.ToString()),//如果设置JwtRegisteredClaimNames.Sub，则HttpContext.User.Identity.Name就不是用户名而是IOPERID了，
                                                                        //系统默认是IDENTITY，而这里设置了ClaimTypes.NameIdentifier，那么生成的token里就没有IDENTITY这个claim了，而会生成一个nameidentifier的claim，nameidentifier的值就是IOPERID的值。
                    new Claim(ClaimTypes.Role,operType==1?"Admin":"User"), // 这个claim很重要，如果要AdminisTrator角色的用户才能访问的controller里面的方法用：[Authorize(Roles = "Admin")]；要User角色的用户才能访问的controller里面的方法用：[Authorize(Roles = "User")]

                    new Claim("IACCID",array[0]["IACCID"].ToString()),
                    new Claim("CACCNAME",strCorpName.Split('-')[0]),
                    new Claim("ICPID",array[0]["ICPID"]==null?"":array[0]["ICPID"].ToString()),
                    new Claim("IZGS",array[0]["IZGS"]==null?"0":array[0]["IZGS"].ToString()),
                    new Claim("CCPNAME",array[0]["CCPNAME"]==null?"":array[0]["CCPNAME"].ToString()),
                    new Claim("IOPERID",ioperid.ToString()),
                    new Claim("COPERCODE",coper),
                    new Claim("COPERNAME",copername),
                    new Claim("ISTID",istid.ToString()),
                    new Claim("CSTCODE",cstcode),
                    new Claim("CSTNAME",array[0]["CSTNAME"].ToString()),
                    new Claim("IOPERTYPE",array[0]["IOPERTYPE"].ToString()),

                    new Claim("IGWID",array[0]["IGWID"].ToString()),
                    new Claim("CGWCODE",array[0]["CGWCODE"].ToString()),
                    new Claim("CGWNAME",array[0]["CGWNAME"].ToString()),

                    new Claim("CLOCKCODE",strLockCode),                     
                    new Claim("BZ",E("zy.*" + strPassword + "sc20210423.*")),
                    new Claim("CJOB",array[0]["CJOB"]==null?"":array[0]["CJOB"].ToString()),
                };
                var tokens = CreateTokens(claims);
                // UserInfo is serialized again from the parsed array without formatting, so any
                // whitespace in the input text is dropped.
                tokens.UserInfo=CN.AspNetCore.Utility.JsonExtends.ToJson(array, Newtonsoft.Json.Formatting.None);

                ApiResult<Tokens> result = new ApiResult<Tokens>
                {
                    code = 200,
                    message = strMsg,
                    data = tokens,
                    pageindex = 1,
                    pagesize = 1,
                    totalcount = 0
                };
                return result;
            }
            catch (Exception ex)
            {
                ApiResult<Tokens> result = new ApiResult<Tokens>
                {
                    code = 500,
                    message = ex.Message,
                    data = null,
                    pageindex = 1,
                    pagesize = 1,
                    totalcount = 0
                };
                return result;
            }
        }
        #endregion

        /// <summary>
        /// Receives the exception text when DF or EF catch an error; those methods signal failure
        /// to their callers only by an empty string or false.
        /// </summary>
        private string m_sErrorNote = "";

        #region 从XML字符串中获取记录集
        /// <summary>
        /// 从XML字符串中获取记录集
        /// </summary>
        /// <param name="strXML"></param>
        /// <returns></returns>
        private DataSet GetDataSetFromXML(string strXML)
        {
            DataSet sResult = new DataSet();
            if (!string.IsNullOrEmpty(strXML))
            {
                XmlTextReader xmlReader = null;
                try
                {
                    xmlReader = new XmlTextReader(new StringReader(strXML));
                    // With DTD processing prohibited and no resolver, a DOCTYPE in the text makes
                    // ReadXml throw instead of being processed.
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    xmlReader.XmlResolver = null;
                    sResult.ReadXml(xmlReader);
                }
                catch
                {
                    // Rethrows with the original stack; the finally block still closes the reader
                    // on both success and failure.
                    throw;
                }
                finally
                {
                    if (xmlReader != null) { xmlReader.Close(); }
                }
            }
            return sResult;
        }
        #endregion

        #region 对称加解密数据，symAlgm由外部实现
        /// <summary>
        /// 对称解密文件内容
        /// </summary>
        /// <param name="strOrg"></param>
        /// <param name="symAlgm"></param>
        /// <returns></returns>
        private string DF(string strOrg, SymmetricAlgorithm symAlgm)
        {
            string strTemp = "";
            FileStream fs = new FileStream(strOrg, FileMode.Open, FileAccess.Read);
            CryptoStream cs = new CryptoStream(fs, symAlgm.CreateDecryptor(), CryptoStreamMode.Read);
            StreamReader sr = new StreamReader(cs);
            try
            {
                strTemp = sr.ReadToEnd();
            }
            catch (CryptographicException e)
            {
                m_sErrorNote = e.ToString();
                strTemp = "";
            }
            finally
            {
                cs.Close();
                fs.Close();
            }
            return strTemp;
        }

        /// <summary>
        /// 对称加密字符串并写入文件
        /// </summary>
        /// <param name="strOrg"></param>
        /// <param name="strEncrypted"></param>
        /// <param name="symAlgm"></param>
        /// <returns></returns>
        private bool EF(string strOrg, string strEncrypted, SymmetricAlgorithm symAlgm)
        {
            FileStream fs = new FileStream(strEncrypted, FileMode.Create, FileAccess.Write);
            CryptoStream cs = new CryptoStream(fs, symAlgm.CreateEncryptor(), CryptoStreamMode.Write);
            try
            {
                //把字符串放到byte数组中 
                byte[] btemp = Encoding.Default.GetBytes(strOrg);
                fs.SetLength(0);         //指定大小 
                cs.Write(btemp, 0, btemp.Length);
                // FlushFinalBlock writes the last padded block; without it the file would be
                // missing its final block and could not be decrypted.
                cs.FlushFinalBlock();
            }
            catch (CryptographicException e)
            {
                m_sErrorNote = e.ToString();
                return false;
            }
            catch (Exception e)
            {
                m_sErrorNote = e.ToString();
                return false;
            }
            finally
            {
                cs.Close();
                fs.Close();
            }
            return true;
        }
        #endregion

        #region 对称加解密字符串
        /// <summary>
        /// 对称解密字符串
        /// </summary>
        /// <param name="strOrg"></param>
        /// <returns></returns>
        private string DF2(string strOrg, SymmetricAlgorithm symAlgm)
        {
            return this.DF(strOrg, symAlgm);
        }

        /// <summary>
        /// 对称加密字符串
        /// </summary>
        /// <param name="strOrg"></param>
        /// <param name="strEncrypted"></param>
        /// <param name="symAlgm"></param>
        /// <returns></returns>
        private bool EF2(string strOrg, string strEncrypted, SymmetricAlgorithm symAlgm)
        {
            return this.EF(strOrg, strEncrypted, symAlgm);
        }
        #endregion

        #region 加解密

        //专门用于登录工号密码加密解密的方法，用于各应用单独且统一应用
        /// <summary>
        /// 加密字符串
        /// </summary>
        /// <param name="strOrg"></param> 
        /// <returns></returns>
        public string E(string strOrg)
        {
            string erg = ""; 
            try
            {
                // D uses the same IV and key arrays, and both must stay identical for D to reverse
                // E.
                byte[] b_IV = {
                                  1, 2,
                                  3, 4,
                                  5, 6,
                                  7, 8
                              };
                byte[] b_Key = {
                                 8, 7,
                                 6, 5,
                                 4, 3,
                                 2, 1
                             };
                byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(strOrg);
                DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(b_Key, b_IV), System.Security.Cryptography.CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                erg = Convert.ToBase64String(ms.ToArray());
            }
            catch
            {
            }
            return erg;
        }
        /// <summary>
        /// 解密字符串
        /// </summary>
        /// <param name="strEncrypted"></param>       
        /// <returns></returns>
        private string D(string strEncrypted)
        {
            string dec = "";
            try
            {
                byte[] b_IV = {
                                   1, 2,
                                   3, 4,
                                   5, 6,
                                   7, 8
                               };
                byte[] b_Key = {
                                  8, 7,
                                  6, 5,
                                  4, 3,
                                  2, 1
                              };
                byte[] inputByteArray = System.Convert.FromBase64String(strEncrypted);
                DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(b_Key, b_IV), System.Security.Cryptography.CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                dec = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
            catch
            {
            }
            return dec;
        }
        #endregion

        #region DES加密字符串与解密字符串
        /// <summary>
        /// 解密字符串
        /// </summary>
        /// <param name="sToDec"></param>
        /// <param name="sKey"></param>
        /// <returns></returns>
        private string DecStringByDes(string sToDec, string sKey)
        {
            try
            {
                DESCryptoServiceProvider desObj = new DESCryptoServiceProvider();
                byte[] inputbyte = new byte[sToDec.Length / 2];
                for (int x = 0; x < sToDec.Length / 2; x++)
                {
                    int i = (Convert.ToInt32(sToDec.Substring(x * 2, 2), 16));
                    inputbyte[x] = (byte)i;
                }
                desObj.Key = ASCIIEncoding.ASCII.GetBytes(sKey);//密钥 
                desObj.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
                MemoryStream ms = new MemoryStream();//实例化内存流对象
                CryptoStream cs = new CryptoStream(ms, desObj.CreateDecryptor(), CryptoStreamMode.Write);//将数据流链接到加密转换的流
                cs.Write(inputbyte, 0, inputbyte.Length);
                cs.FlushFinalBlock();
                return System.Text.Encoding.Default.GetString(ms.ToArray());
            }
            catch
            {
                return "";
            }
        }
        #endregion

        /// <summary>
        /// 判断当前客户端是否可以登录
        /// </summary>
        /// <returns></returns>
        public string[] IsCanLogin()
        {
            string[] arrRT = { "", "", "", "", "" };

            try
            {
                string strCompanyName = "";
                string strDogCode = "";
                string strSysName = "";
                string strArea = "";
                // The licence is read from a Licence folder under the application's base
                // directory; if the file is missing, a WarnLog is thrown.
                string path = AppDomain.CurrentDomain.BaseDirectory + "Licence/licence.config";
                if (!File.Exists(path)) { throw new WarnLog("未检测到授权信息。"); }

                // Two stages: DF2 decrypts the file with the algorithm object from
                // Cipher.GetK_RL(), then the text passes through Cipher.D with two fixed
                // arguments, and the result must be XML that GetDataSetFromXML can read.
                string strResult = DF2(path, Cipher.GetK_RL());
                strResult = Cipher.D(strResult,"<LICENCE_KEY>","<LICENCE_IV>");
                DataSet ds = GetDataSetFromXML(strResult);
                if (ds == null || ds.Tables[0] == null || ds.Tables[0].Rows.Count <= 0)
                {
                    throw new WarnLog("授权验证未通过，错误号:001。");
                }
                DataTable dts = ds.Tables[0];
                // Only the first row of the first table is checked. CPUCode must equal the result
                // of new LK().GetBS() exactly, with no trimming and case counted.
                string xh = dts.Rows[0]["CPUCode"].ToString();
                string bh = new LK().GetBS();
                if (xh != bh)
                {
                    throw new WarnLog("授权验证未通过，错误号:002。");
                }
                // This check trims and upper-cases syssName, while the later check compares the
                // raw value, so a name with surrounding spaces passes here but fails there with a
                // different message.
                if (dts.Rows[0]["syssName"].ToString().Trim().ToUpper() != "中药生产")
                {
                    throw new WarnLog("授权验证未通过，错误号:004。");
                }
                // Convert.ToDateTime parses DateYXQ with the current culture. The licence stays
                // valid up to that exact time, so a date-only value expires at the start of that
                // day.
                DateTime dtm = Convert.ToDateTime(dts.Rows[0]["DateYXQ"]);
                if (DateTime.Now > dtm)
                {
                    throw new WarnLog("授权日期已过,请联系软件提供商。");
                }
                strCompanyName = dts.Rows[0]["companyName"].ToString();
                strDogCode = dts.Rows[0]["dogCode"].ToString();
                strSysName = dts.Rows[0]["syssName"].ToString();
                string strHeadOffice = dts.Rows[0]["bHeadOffice"].ToString();
                string strMaxNum = dts.Rows[0]["maxNum"].ToString();
                // A non-numeric maxNum makes int.Parse throw, so the whole check fails through the
                // general catch.
                if (!String.IsNullOrEmpty(strMaxNum))
                {
                    int iMaxNum = int.Parse(strMaxNum);
                }
                // bHeadOffice "1" sets the area to "0"; any other value, including an empty one,
                // sets it to "2".
                if (strHeadOffice == "1")
                {
                    strArea = "0";
                }
                else
                {
                    strArea = "2";
                }
                if (strSysName != "中药生产")
                {
                    throw new WarnLog("您的授权信息与软件不匹配，请联系软件提供商。");
                }

                arrRT[1] = strCompanyName;
                arrRT[2] = strDogCode;
                arrRT[3] = strSysName;
                arrRT[4] = strArea;
            }
            catch (WarnLog ex)
            {
                // Both catch blocks do the same thing: expected WarnLog messages and unexpected
                // exceptions both end up as text in element 0.
                arrRT[0] = Log.GetErrorInfo(ex);
            }
            catch (Exception ex)
            {
                arrRT[0] = Log.GetErrorInfo(ex);
            }
            return arrRT;
        }

    }
}
