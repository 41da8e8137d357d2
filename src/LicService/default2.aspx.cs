/*
 * Turns a posted purchase notification into a license and e-mails it to the buyer. Page_Load reads
 * the first cart item's SKU, quantity and gross amount, and for a listed SKU sets feature bits
 * only when the amount matches that SKU's configured price. It then loads the generator settings,
 * and when a SKU matched it sets the expiry and buyer user data and generates the license. The
 * e-mail body is filled from the generator's results, so SendEmail must run after Generate.
 * VerifyNotification can check the notification with PayPal by posting every form field back and
 * requiring the reply "VERIFIED".
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Util;
using LogicNP.CryptoLicensing;
using LogicNP.CryptoLicensing.Generator;

namespace LicService
{
    public class DPDHandler : System.Web.UI.Page
    {
	protected System.Web.UI.WebControls.Label lblValues;
	protected System.Web.UI.HtmlControls.HtmlForm form1;

	/// <summary>
	/// Chooses the PayPal sandbox endpoint instead of the live one in VerifyNotification.
	/// </summary>
	private bool useSandBox;
	/// <summary>
	/// Filled by InitPlaceHolders, one entry per placeholders slot at the same index.
	/// </summary>
	private string[] replacements;
	private bool email_use_ssl;
	private DateTime expire;
	/// <summary>
	/// Created in each Page_Load; InitPlaceHolders reads its codes after Generate has run.
	/// </summary>
	private CryptoLicenseGenerator gen;


        // ****************************************
        // CONFIG BEGIN
        // You can edit any of the following variables to customize your licensing solution.
        // ****************************************

        // Product name
        private string product_name = "Quarterly Express Plus";

        // Profile (method) name
        private string profileName = "QuarterlyExpress";

        // Specify the PayPal account that is used to receive payments
        private string receiver_email = "payments@shop.example";

        // The cost of one license - compare with the value in field 'mc_gross_x' in the shopping cart
        private decimal cost1 = 9.95M;
		// The cost of one license - compare with the value in field 'mc_gross_x' in the shopping cart
		private decimal cost2 = 24.95M;
		// The cost of one license - compare with the value in field 'mc_gross_x' in the shopping cart
		private decimal cost3 = 150;
		// The cost of one license - compare with the value in field 'mc_gross_x' in the shopping cart
		private decimal cost4 = 595;
		// The cost of one license - compare with the value in field 'mc_gross_x' in the shopping cart
		private decimal cost5 = 1195;
		// The cost of one license - compare with the value in field 'mc_gross_x' in the shopping cart
		private decimal cost6 = 1995;
		// The cost of one license - compare with the value in field 'mc_gross_x' in the shopping cart
		private decimal cost7 = 1;
		// The cost of one license - compare with the value in field 'mc_gross_x' in the shopping cart
		private decimal cost8 = 99.95M;

        // End-user e-mail notifications
        private bool send_email = true;
        private string email_template = LicenseService.MakePortablePath("%AppDomainAppPath%App_Data\\email_templates\\license.htm");
        /// <summary>
        /// Order matters: index i is replaced by replacements[i], so this must match the index
        /// order in InitPlaceHolders.
        /// </summary>
        private string[] placeholders = { "%%userdata%%", "%%product_name%%", "%%license%%", "%%serial%%" };
        private byte[] feature = new byte[4];
        private string email_from_address = "support@licensing.example";
        private string email_subject = "Quarterly Express License information";
        private string email_smtp_server = "smtp.licensing.example";
        private int email_smtp_port = 25;
        private string email_smtp_username = "support@licensing.example";
        private string email_smtp_password = "SMTP_PASSWORD";


        private bool log_exceptions = true;


        /// <summary>
        /// Request.Params searches query string, form, cookies and server variables together. Any
        /// parse failure falls back to the default instead of throwing.
        /// </summary>
        private DateTime GetHttpParam(string paramName, string format, DateTime defaultValue)
        {
            string value = Request.Params[paramName];
            if (value != null) { try { return DateTime.ParseExact(value, format, CultureInfo.InvariantCulture); } catch { } }
            return defaultValue;
        }

        private int GetHttpParam(string paramName, int defaultValue)
        {
            string value = Request.Params[paramName];
            if (value != null) { try { return Int32.Parse(value); } catch { } }
            return defaultValue;
        }

        /// <summary>
        /// Decimal equality ignores scale, so a posted "9.950" still equals cost1 (9.95).
        /// </summary>
        private decimal GetHttpParam(string paramName, decimal defaultValue)
        {
            string value = Request.Params[paramName];
            if (value != null) { try { return Decimal.Parse(value); } catch { } }
            return defaultValue;
        }

        private string GetHttpParam(string paramName, string defaultValue)
        {
            string value = Request.Params[paramName];
            if (value != null) return value;
            return defaultValue;
        }


        protected void Page_Load(object sender, System.EventArgs e)
        {
            try
            {

				// Bits 0–5 belong to the first six price tiers, bit 6 is added for QEX15, and bit
				// 15 is for QEX70.
				BitArray feature3 = new BitArray(16);
				// Stays 0 for an unlisted SKU, which skips generation below; a posted quantity of
				// 0 also skips it.
				int licenseNumber=0;
				string sku1 = "sku1";
				string quantity1 = "quantity1";
				string mc_gross_1 = "mc_gross_1";
				string licenseKey1 = GetHttpParam(sku1, String.Empty);
				string expirationDate = GetHttpParam("custom_1536", String.Empty);
				if(licenseKey1 == "QEX10")
				{
					licenseNumber = GetHttpParam(quantity1, 1);
					if (GetHttpParam(mc_gross_1, 0M) == cost1)
					{
						feature3[0] = true;
					}
				}
				else if(licenseKey1 == "QEX15")
				{
					licenseNumber = GetHttpParam(quantity1, 1);
					// QEX15 is checked against cost7 and grants bit 0 as well as bit 6.
					if (GetHttpParam(mc_gross_1, 0M) == cost7)
					{
						feature3[0] = true;
						feature3[6] = true;
					}

				}
				else if(licenseKey1 == "QEX20")
				{
					licenseNumber = GetHttpParam(quantity1, 1);
					if (GetHttpParam(mc_gross_1, 0M) == cost2)
					{
						feature3[1] = true;
					}
				}
				else if(licenseKey1 == "QEX30")
				{
					licenseNumber = GetHttpParam(quantity1, 1);
					if (GetHttpParam(mc_gross_1, 0M) == cost3)
					{
						feature3[2] = true;
					}
				}
				else if(licenseKey1 == "QEX40")
				{
					licenseNumber = GetHttpParam(quantity1, 1);
					if (GetHttpParam(mc_gross_1, 0M) == cost4)
					{
						feature3[3] = true;
					}
				}
				else if(licenseKey1 == "QEX50")
				{
					licenseNumber = GetHttpParam(quantity1, 1);
					if (GetHttpParam(mc_gross_1, 0M) == cost5)
					{
						feature3[4] = true;
					}
				}
				else if(licenseKey1 == "QEX60")
				{
					licenseNumber = GetHttpParam(quantity1, 1);
					if (GetHttpParam(mc_gross_1, 0M) == cost6)
					{
						feature3[5] = true;
					}
				}
				else if(licenseKey1 == "QEX70")
				{
					licenseNumber = GetHttpParam(quantity1, 1);
					if (GetHttpParam(mc_gross_1, 0M) == cost8)
					{
						feature3[15] = true;
					}
				}


                // Settings come from App_Data under the application root, so the path does not
                // depend on the request URL.
                gen = CryptoLicenseGenerator.FromSettingsFile(Path.Combine(HttpRuntime.AppDomainAppPath, LicenseService.MakePortablePath("App_Data\\settings.xml")));

                gen.SetLicenseCode("CRYPTOLICENSING_LICENSE_CODE");

                // An empty profileName keeps whatever profile the settings file marks as active.
                if (profileName.Length > 0)
                {
                    gen.SetActiveProfile(profileName);
                }

				if (licenseNumber != 0)
				{
                    // The features are set from the price check; with a known SKU but a different
                    // amount, all 16 bits stay false.
                    gen.SetFeaturesEx(feature3);

					// With no custom date, the one-year term starts now. Convert.ToDateTime uses
					// the current culture, and an unparsable date throws into the catch below, so
					// no license is produced.
					if (expirationDate == "")
						expire = DateTime.Now;
					else
					{
						expirationDate.Replace('-','/');
						expire = Convert.ToDateTime(expirationDate);
					}


					// Used as a number of days: expire plus 365 days.
					double months = 365;

					DateTime myDate = expire.AddDays(months);

					gen.DateExpires = myDate;
                    // recieve using POST the e-mail of the customer and his(her) name
					string fname = GetHttpParam("first_name", String.Empty);
					string lname = GetHttpParam("last_name", string.Empty);
					string userName = fname + " " + lname;
					string eMail = GetHttpParam("payer_email", string.Empty);

					// The cast yields null if the plugin is not a PropertiesPlugin; the following
					// SetUserData call would then throw and be logged.
					PropertiesPlugin user = gen.GetUserDataPluginFromName("Data Fields") as PropertiesPlugin;
					gen.SetUserDataPlugin(user);
					// Example: first "F", last "L", e-mail "x" gives "email=x; userName= F L;".
					// With no names posted, userName is a single space.
					user.SetUserData("email=" + eMail + "; userName= " + userName + ";");
					
					gen.Generate();
					
					if (send_email)
					{
						// The message goes to the e-mail address posted by the payer, not to
						// receiver_email.
						SendEmail(eMail);
					}
				}

                
            }
            catch (Exception ex)
            {
                // ThreadAbortException is raised by Response.End and Redirect, so it is not logged
                // as an error.
                if (log_exceptions && !(ex is System.Threading.ThreadAbortException))
                    LicenseService.LogException(ex);
            }
        }

        private string Encode( string oldValue )
        {
            // Double quotes become single quotes before URL-encoding, and encoded slashes are
            // restored. Example: "a/b" becomes "a%2fb" and then "a/b" again. HttpUtility emits
            // lowercase hex, which is why "%2f" matches.
            return HttpUtility.UrlEncode(oldValue.Replace("\"", "'")).Replace("%2f", "/");
        }

        private void VerifyNotification()
        {
            // Verify that the payment is being sent to the receiver e-mail (if required)
            string receiver = GetHttpParam("receiver_email", String.Empty);
            
            // A mismatched or missing receiver throws, so the verification post is never sent.
            if (receiver != receiver_email) 
				throw new Exception();
            
            // Verify the notification with www.paypal.com
            string qs = "cmd=_notify-validate";
            // Every form field is echoed back in the order received, after the required command
            // field.
            foreach (string name in Request.Form)
            {
                // double quotes are replaced by single quotes before encoding
                string value = Encode(Request.Form[name]);
                qs += String.Format("&{0}={1}", name, value );
            }
			String serverString = "https://www.paypal.com/cgi-bin/webscr";
            if (useSandBox)
				serverString = "https://www.sandbox.paypal.com/cgi-bin/webscr";

            WebClient client = new WebClient();
            client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

            byte[] requestBytes = Encoding.UTF8.GetBytes(qs);
            byte[] response = client.UploadData(serverString, "POST", requestBytes);

            // Anything other than exactly "VERIFIED", including trailing whitespace, counts as a
            // failure.
            if (Encoding.UTF8.GetString(response) != "VERIFIED")
                throw new Exception("IPN verification failed.");
        }

        private string ReadFile(string filePath)
        {
            // The path is resolved first, so entries like email_template may hold a token rather
            // than a real path.
            filePath = LicenseService.GetRealFilePath(filePath);

            StreamReader sr = new StreamReader(filePath);
            string content = sr.ReadToEnd();
            sr.Close();
            return content;
        }

        private void InitPlaceHolders()
        {
            replacements = new string[placeholders.Length];
            replacements[0] = gen.UserData;
            replacements[1] = product_name;
            // Only the first license and serial code are used, so Generate must have produced at
            // least one of each.
            replacements[2] = gen.LicenseCodes[0] ;
            replacements[3] = gen.SerialCodes[0] ;
        }

        private string ReplacePlaceholders(string text)
        {
            InitPlaceHolders();

            for (int i = 0; i < placeholders.Length; i++)
            {
                // Replacements run in order and each replaces every occurrence. If a substituted
                // value contains a later placeholder, that text is replaced too.
                text = text.Replace(placeholders[i], replacements[i]);
            }
            return text;
        }

        private string GetEmailBody()
        {
            string message = ReadFile(email_template);
            return ReplacePlaceholders(message);
        }

        private void SendEmail(string email_to_address)
        {
            MailMessage message = new MailMessage(email_from_address, email_to_address, email_subject, GetEmailBody());
			message.IsBodyHtml = true;
			// Every license e-mail is also copied to the support mailbox.
			message.CC.Add(new MailAddress("support@licensing.example"));
			
			SmtpClient smtpClient = new SmtpClient(email_smtp_server, email_smtp_port);
            // email_use_ssl is not assigned in this class, so it keeps its default of false.
            smtpClient.EnableSsl = email_use_ssl;

			// An empty username sends an empty NetworkCredential; otherwise the configured
			// username and password are used.
			if (String.IsNullOrEmpty(email_smtp_username))
				smtpClient.Credentials = new NetworkCredential();
			else
                smtpClient.Credentials = new NetworkCredential(email_smtp_username, email_smtp_password);
			
			smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            smtpClient.Send(message);
        }

    }
}
