/*
 * A COM-visible class with late-bound dispatch, whose methods return a fixed string and write a
 * fixed line to the console.
 */
using System.Runtime.InteropServices;
namespace RaldeRix.Control
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Test
    {
        public Test()
        {

        }

        public string GetData()
        {
            string str = "aaaa";
            return str;
        }

        public void Print()
        {
            System.Console.WriteLine("ddd");
        }
    }
}
