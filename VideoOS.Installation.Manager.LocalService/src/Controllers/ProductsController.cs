/*
 * Exposes one bearer-authenticated GET on the Products route that returns every product known to
 * IProductsManager as JSON. Failures are logged by message and returned as a 500 ProblemDetails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Swashbuckle.AspNetCore.Annotations;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.LocalService.ProductManager;

namespace VideoOS.Installation.Manager.LocalService.Controllers
{
    /// <summary>
    /// Products controller
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [ApiController]
    [Produces("application/json")]
    [Route("[controller]")]
    [ProducesResponseType(400)]
    [ApiExplorerSettings(GroupName = "controllers")]
    public class ProductsController : ControllerBase
    {
        ILogger<ProductsController> _logger;
        private readonly IProductsManager _productManager;

        ///<summary>
        /// Controller constructor
        ///</summary>
        public ProductsController(ILogger<ProductsController> logger, IProductsManager productsManager)
        {
            _logger = logger;
            _productManager = productsManager;
        }

        /// <summary>
        /// Retrieve all the products
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        [SwaggerOperation(Description = "GET request to retrieve all the products")]
        public async Task<ActionResult<IEnumerable<ProductInfoDTO>>> Get()
        {
            try
            {
                // Whatever collection the manager returns, including an empty one, is sent back as
                // 200.
                var products = await _productManager.GetAllProductsAsync();
                return Ok(products);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace, and the same text
                // is sent to the client as the problem detail.
                _logger.LogError("{message}", ex.Message);
                return Problem(ex.Message);
            }
        }
    }
}
