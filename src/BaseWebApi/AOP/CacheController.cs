/*
 * Exposes the cache's static operations over HTTP: clearing named caches on this instance or
 * across configured instances, and listing cache names with entry counts, with names passed as one
 * comma-separated value.
 */
using Microsoft.AspNetCore.Mvc;

namespace BaseWebApi.AOP
{
    [ApiController]
    [Route("api/[controller]")]
    public class CacheController : ControllerBase
    {
        /// <summary>
        /// ClearCacheByNameInAllInstances calls this route on each listed instance.
        /// </summary>
        [HttpDelete("ClearCacheByName")]
        public ActionResult<bool> ClearCacheByName(string cacheNames)
        {
            // cacheNames separated by ','
            List<string>? cacheNamesList = cacheNames?.Split(',')?.ToList();

            return Ok(CacheAttribute.ClearCacheByName(cacheNamesList));
        }

        [HttpDelete("ClearCacheByNameInAllInstances")]
        public async Task<ActionResult<bool>> ClearCacheByNameInAllInstances(string cacheNames)
        {
            // cacheNames separated by ','
            List<string>? cacheNamesList = cacheNames?.Split(',')?.ToList();

            return Ok(await CacheAttribute.ClearCacheByNameInAllInstances(cacheNamesList));
        }

        [HttpGet("GetCacheNames")]
        public ActionResult<Dictionary<string, int>> GetCacheNames()
        {
            return Ok(CacheAttribute.GetCacheNames());
        }
    }
}
