/*
 * Holds what Validator.ValidateCode decodes from a check code: periods, issue, maintenance and
 * expiry dates, and a return code. These sit on top of the product code and device count inherited
 * from ShortCodeDetails.
 */
using System;

namespace CodeValidator
{
    public class FullCodeDetails : ShortCodeDetails
    {
       private int maintPeriod;
       private int expiryPeriod;
       private DateTime dateIssued;
       private DateTime maintExpiry;
       private DateTime expiryDate;
       /// <summary>
       /// ReturnCode is 0 on success. ValidateCode sets 1 for a checksum mismatch, 2 for a hash or
       /// product mismatch, 3 for any exception, 4 for a wrong code length, and 5 or 6 for an empty
       /// domain or server.
       /// </summary>
       private int returnCode;

       public int MaintPeriod
       {
          get
          {
             return maintPeriod;
          }
          set
          {
             maintPeriod = value;
          }
       }

       public int ExpiryPeriod
       {
          get
          {
             return expiryPeriod;
          }
          set
          {
             expiryPeriod = value;
          }
       }

       public DateTime DateIssued
       {
          get
          {
             return dateIssued;
          }
          set
          {
             dateIssued = value;
          }
       }

       public DateTime MaintExpiry
       {
          get
          {
             return maintExpiry;
          }
          set
          {
             maintExpiry = value;
          }
       }

       public DateTime ExpiryDate
       {
          get
          {
             return expiryDate;
          }
          set
          {
             expiryDate = value;
          }
       }

       public int ReturnCode
       {
           get
           {
               return returnCode;
           }
           set
           {
               returnCode = value;
           }
       }
    }
}
