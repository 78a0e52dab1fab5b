/*
 * Stores contact records in the CRUD_TABLE SQL table and answers the page's scripts with JSON.
 * InsertFields, UpdateData and DeleteData write rows, and ViewData and EditData read them. Each
 * action opens its own connection from the DBconnection connection string, which is held in a
 * field. The read and edit actions catch exceptions and return the JSON string "failure"; the
 * writes otherwise return "success" or a lookup result. After inserting, InsertFields requests the
 * configured ClearbitUrl with the email appended and passes back the response text. The nested
 * AuthenticatedClient is an HttpClient preset with Basic credentials and a JSON Accept header.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Crud_aplication___interviu.Controllers
{
    public class HomeController : Controller
    {

        /// <summary>
        /// Builds its Basic Authorization header once, in the constructor, from the UserName and
        /// Password app settings, so every request sent through an instance carries that header and
        /// asks for JSON.
        /// </summary>
        public class AuthenticatedClient : HttpClient
        {
            public AuthenticatedClient()
            {
                string password = ConfigurationManager.AppSettings["Password"];
                string username = ConfigurationManager.AppSettings["UserName"];

                // The header value is Base64 of "user:password" in ISO-8859-1 bytes; for user "u"
                // and password "p", the bytes of "u:p" encode to "dTpw". A missing setting
                // concatenates as an empty string.
                string credentials = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));

                BaseAddress = new Uri("http://url");
                DefaultRequestHeaders.Add("Authorization", "Basic " + credentials);
                DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }

        }

        /// <summary>
        /// Read when each controller instance is created, so a missing DBconnection entry throws
        /// before any action runs.
        /// </summary>
        string ConnectionString = ConfigurationManager.ConnectionStrings["DBconnection"].ConnectionString;
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult About()
        {
            ViewBag.Message = "Your application description page.";

            return View();
        }

        public ActionResult Contact()
        {
            ViewBag.Message = "Your contact page.";

            return View();
        }

        public JsonResult InsertFields(string fName, string lName, string email, string phoneNum, string domain, string notes)
        {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            {
                // A newly constructed SqlConnection is Closed, so this branch runs on each call
                // and the insert always executes.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand("INSERT INTO CRUD_TABLE(FirstName,LastName,Email,PhoneNum,Domain,Notes) VALUES(@FirstName,@LastName,@Email,@PhoneNum,@Domain,@Notes)", con);
                    // Null arguments are sent as empty strings, because a null value would leave
                    // the parameter unsupplied and make the command fail.
                    cmd.Parameters.AddWithValue("@FirstName", fName ?? "");
                    cmd.Parameters.AddWithValue("@LastName", lName ?? "");
                    cmd.Parameters.AddWithValue("@Email", email ?? "");
                    cmd.Parameters.AddWithValue("@PhoneNum", phoneNum ?? "");
                    cmd.Parameters.AddWithValue("@Domain", domain ?? "");
                    cmd.Parameters.AddWithValue("@Notes", notes ?? "");
                    // The insert is outside any try, so a database error propagates out of the
                    // action instead of returning "failure".
                    cmd.ExecuteNonQuery();
                }

            }
            // The lookup URL is the ClearbitUrl setting followed by the raw email; a null email
            // adds nothing, so the bare setting is requested.
            string clearbitUrl = ConfigurationManager.AppSettings["ClearbitUrl"] + email;

            var credentials = new NetworkCredential("YOUR_CLEARBIT_API_KEY", "");
            var credentialCache = new CredentialCache();
            // Registers Basic credentials for exactly this URL, with the key as the user name and
            // an empty password.
            credentialCache.Add(new Uri(clearbitUrl), "Basic", credentials);

            WebRequest request = WebRequest.Create(clearbitUrl);
            request.Credentials = credentialCache;

            try
            {
                using (WebResponse resp = request.GetResponse())
                {
                    // On success the whole response body is returned unparsed as a string in Data.
                    // A failed request or read, including an error status that GetResponse throws
                    // on, goes to the catch.
                    return Json(new { Data = new System.IO.StreamReader(resp.GetResponseStream()).ReadToEnd() }, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception)
            {
                // By this point the row has already been inserted; only the lookup failed.
                return Json("failure", JsonRequestBehavior.AllowGet);
            }

        }

        public JsonResult ViewData()
        {
            try
            {
                SqlConnection con = new SqlConnection(ConnectionString);
                con.Open();
                // Rows become one string of JavaScript-style array literals, such as
                // ['3','Ana',...,'<a ...>Edit</a> / <a ...>Delete</a>'], joined by commas. The ID
                // is written raw, while the text columns go through EncodeCell.
                SqlCommand cmd = new SqlCommand("SELECT * FROM CRUD_TABLE", con);
                DataTable dt = new DataTable();
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                string dataValue = "";
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        dataValue += "['" + dt.Rows[i]["ID"] +
                            "','" + EncodeCell(dt.Rows[i]["FirstName"]) +
                            "','" + EncodeCell(dt.Rows[i]["LastName"]) +
                            "','" + EncodeCell(dt.Rows[i]["Email"]) +
                            "','" + EncodeCell(dt.Rows[i]["PhoneNum"]) +
                            "','" + EncodeCell(dt.Rows[i]["Domain"]) +
                            "','" + EncodeCell(dt.Rows[i]["Notes"]) +
                            "', '<a onclick=fnEdit(" + dt.Rows[i]["ID"] + ")><b>Edit</b></a>  /  " +
                            "<a data-target=#confirm-delete onclick=fnDelete(" + dt.Rows[i]["ID"] + ")><b>Delete</b></a>'],";
                    }
                }

                con.Close();
                // Drops the trailing comma after the last row. With no rows the string is empty,
                // and Math.Max keeps the Substring length at zero instead of -1.
                dataValue = dataValue.Substring(0, Math.Max(0, dataValue.Length - 1));
                return Json(new { Data = dataValue }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                return Json("failure", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// HtmlEncode first turns markup characters into entities, so "a&lt;b" becomes "a&amp;lt;b"
        /// and displays as text. JavaScriptStringEncode then escapes quotes and backslashes, so the
        /// value stays inside the single-quoted literal it is placed in.
        /// </summary>
        private static string EncodeCell(object value)
        {
            return HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(Convert.ToString(value)));
        }

        public JsonResult DeleteData(string ID)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(ConnectionString))
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand("DELETE FROM CRUD_TABLE WHERE ID = @ID", con);
                    cmd.Parameters.AddWithValue("@ID", ID ?? "");
                    // Returns "success" whether or not a row matched, because the affected-row
                    // count is ignored.
                    cmd.ExecuteNonQuery();
                    con.Close();
                    return Json("success", JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception)
            {
                return Json("failure", JsonRequestBehavior.AllowGet);
            }
        }

        public JsonResult EditData(string ID)
        {
            try
            {
                string[] dataValue;
                using (SqlConnection con = new SqlConnection(ConnectionString))
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand("SELECT FirstName,LastName,Email,PhoneNum,Domain,Notes,ID FROM CRUD_TABLE WHERE ID = @ID", con);
                    cmd.Parameters.AddWithValue("@ID", ID ?? "");
                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(dt);

                    // One slot per selected column, seven in SELECT order, so ID is last at index
                    // 6. With no matching row every slot stays null; DBNull cells become empty
                    // strings through ToString.
                    dataValue = new string[dt.Columns.Count];
                    if (dt.Rows.Count > 0)
                    {
                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            dataValue[i] = dt.Rows[0].ItemArray[i].ToString();
                        }

                    }

                    con.Close();
                    return Json(new { Data = dataValue }, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception)
            {
                return Json("failure", JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// The id arrives as an Int32 through model binding. All six text columns are overwritten,
        /// null arguments are stored as empty strings, and "success" is returned even when no row
        /// has that ID.
        /// </summary>
        public JsonResult UpdateData(string fNameEdit, string lNameEdit, string emailEdit, string phoneNumEdit, string domainEdit, string notesEdit, Int32 id)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(ConnectionString))
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand("UPDATE CRUD_TABLE SET FirstName = @FirstName,LastName = @LastName, Email = @Email,PhoneNum = @PhoneNum,Domain = @Domain,Notes = @Notes WHERE ID = @ID", con);
                    cmd.Parameters.AddWithValue("@FirstName", fNameEdit ?? "");
                    cmd.Parameters.AddWithValue("@LastName", lNameEdit ?? "");
                    cmd.Parameters.AddWithValue("@Email", emailEdit ?? "");
                    cmd.Parameters.AddWithValue("@PhoneNum", phoneNumEdit ?? "");
                    cmd.Parameters.AddWithValue("@Domain", domainEdit ?? "");
                    cmd.Parameters.AddWithValue("@Notes", notesEdit ?? "");
                    cmd.Parameters.AddWithValue("@ID", id);
                    cmd.ExecuteNonQuery();
                    con.Close();
                    return Json("success", JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception)
            {
                return Json("failure", JsonRequestBehavior.AllowGet);
            }

        }
    }
}
