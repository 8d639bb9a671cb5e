/*
 * Helpers called by a function name and string arguments: maths gives random numbers, square roots
 * and squares, and time fills a pattern with the current date and time. Each returns its result as
 * a string, with an empty string for an unknown name.
 */
using System;

namespace SirCli
{
	public class SirLib
	{
		public Sir sirl;
		
		/// <summary>
		/// rand returns an integer from 0 up to but not including req[0]; sqrt and "2" first
		/// evaluate their argument through sirl.oper, so sirl must be set.
		/// </summary>
		public string maths(string fun,string[] req) {
			if(fun=="rand"&&(req.Length>=1)) {
				Random rnd=new Random();
				return rnd.Next(Convert.ToInt32(req[0])).ToString();
			}
			if(fun=="sqrt"&&(req.Length>=1)) {
				double res=Math.Sqrt(Convert.ToDouble(sirl.oper(req[0])));
				return res.ToString();
			}
			if(fun=="2"&&(req.Length>=1)) {
				return (Convert.ToDouble(sirl.oper(req[0]))*Convert.ToDouble(sirl.oper(req[0]))).ToString();
			}
			return "";
		}
		
		/// <summary>
		/// req[0] is read before fun is checked, so an empty req throws. Lowercase letters become
		/// plain numbers and uppercase letters padded ones, so "H:I" at 9:05 gives "09:05".
		/// </summary>
		public string time(string fun,string[] req) {
			string response=req[0];
			if(fun=="rep") {
				response=response.Replace("h",DateTime.Now.Hour.ToString());
				response=response.Replace("d",DateTime.Now.Day.ToString());
				response=response.Replace("i",DateTime.Now.Minute.ToString());
				response=response.Replace("s",DateTime.Now.Second.ToString());
				response=response.Replace("m",DateTime.Now.Month.ToString());
				response=response.Replace("l",DateTime.Now.Millisecond.ToString());
				response=response.Replace("y",DateTime.Now.Year.ToString());
				response=response.Replace("I",mintim(DateTime.Now.Minute.ToString()));
				response=response.Replace("H",mintim(DateTime.Now.Hour.ToString()));
				response=response.Replace("D",mintim(DateTime.Now.Day.ToString()));
				response=response.Replace("S",mintim(DateTime.Now.Second.ToString()));
				response=response.Replace("M",mintim(DateTime.Now.Month.ToString()));
				return response;
			}
			return "";
		}
		/// <summary>
		/// Pads one-digit values: "7" gives "07", "12" stays.
		/// </summary>
		private string mintim(string dat) {
			int d=Convert.ToInt32(dat);
			if(d<10) {
				return "0"+dat;
			}
			return dat;
		}
	}
}
