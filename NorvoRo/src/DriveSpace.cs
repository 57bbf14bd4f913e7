/*
 * Plain holder for three long counts and a validity flag, initially zero and false.
 */
namespace NorvoRo
{
    public class DriveSpace
    {
        public bool valid = false;
        public long total = 0;
        public long used = 0;
        public long available = 0;


    }
}
