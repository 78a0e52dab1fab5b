/*
 * Adds HandleErrorAttribute as a global filter, so every controller action gets MVC's error
 * handling.
 */
using System.Web;
using System.Web.Mvc;

namespace Crud_aplication___interviu
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
