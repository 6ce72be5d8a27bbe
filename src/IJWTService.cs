using CN.AspNetCore.Utility;
using CN.AspNetCore.Utility.Jwt;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace URS_PU_Verify_N
{
    /// <summary>
    /// Contract for operator sign-in, token refresh and licence checks. Login lookups that find no
    /// record come back as an ApiResult with code 500, a message and null data rather than as an
    /// exception.
    /// </summary>
    public interface IJWTService
    {
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="strOperCode"></param>
        /// <param name="strPassword"></param>
        /// <returns></returns>
        Task<ApiResult<Tokens>> Login(string strOperCode, string strPassword);
        /// <summary>
        /// OA登录
        /// </summary>
        /// <param name="strOperCode"></param>
        /// <param name="strTicket"></param>
        /// <returns></returns>
        Task<ApiResult<Tokens>> OALogin(string strOperCode,string strTicket);
        /// <summary>
        /// 刷新令牌
        /// </summary>
        /// <returns></returns>
        Task<ApiResult<Token>> RefreshToken(string strToken);
        /// <summary>
        /// 判断是否可登录
        /// </summary>
        /// <returns></returns>
        string[] IsCanLogin();
        /// <summary>
        /// 加密方法
        /// </summary>
        /// <param name="strOrg"></param> 
        /// <returns></returns>
        string E(string strOrg);
    }
}
