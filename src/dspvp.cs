/*
 * Holds two parallel groups of sixteen public byte fields, one per profile, named alike under the
 * p1_ and p2_ prefixes. The class only stores the values and does no checking, so each field can
 * hold any byte from 0 to 255.
 */
namespace dspvp
{
    public class devPrms
    {
        // Profile A
        public byte p1_opGain ;
        public byte p1_compLvl;
        public byte p1_echopwr;
        public byte p1_echodel;
        public byte p1_ncse;   
        public byte p1_equse;  
        public byte p1_eq50 ;  
        public byte p1_eq100 ; 
        public byte p1_eq200 ; 
        public byte p1_eq400 ; 
        public byte p1_eq800 ; 
        public byte p1_eq1600; 
        public byte p1_eq2400; 
        public byte p1_eq3200; 
        /// <summary>
        /// The two resv fields close each group, giving both groups sixteen fields.
        /// </summary>
        public byte p1_resv1 ; 
        public byte p1_resv2 ; 

        // Profile B
        public byte p2_opGain ;
        /// <summary>
        /// Same fields, in the same order, as the p1_ group.
        /// </summary>
        public byte p2_compLvl;
        public byte p2_echopwr;
        public byte p2_echodel;
        public byte p2_ncse;   
        public byte p2_equse;  
        public byte p2_eq50 ;  
        public byte p2_eq100 ; 
        public byte p2_eq200 ; 
        public byte p2_eq400 ; 
        public byte p2_eq800 ; 
        public byte p2_eq1600; 
        public byte p2_eq2400; 
        public byte p2_eq3200; 
        public byte p2_resv1 ; 
        public byte p2_resv2 ; 
    }
}
