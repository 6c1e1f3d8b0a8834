/*
 * A plain holder for a product code and device count. ValidateSerialCode returns one, and
 * FullCodeDetails extends it with the results of ValidateCode.
 */
namespace CodeValidator
{
    public class ShortCodeDetails
    {
        private int productCode;
        private int noDevices;

        public int ProductCode
        {
           get
           {
              return productCode;
           }
           set
           {
              productCode = value;
           }
        }

        public int NoDevices
        {
           get
           {
              return noDevices;
           }
           set
           {
              noDevices = value;
           }
        }
    }
}
