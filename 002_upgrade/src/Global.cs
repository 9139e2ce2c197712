/*
 * Holds the archive address and program path Form1's download uses.
 */
namespace upgrade
{
    public class Global
    {

        //下载地址
        public static string DOWNLOADURL;

        //升级成功后启动的程序路径
        public static string STARTUP;
    }
}
