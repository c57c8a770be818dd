namespace Dorvinor.Provisioning {
    
    
    public partial class advancedDelete {
        
        /// <summary>
        /// Profile property.
        /// </summary>
        /// <remarks>
        /// Auto-generated property.
        /// </remarks>
        protected global::System.Web.Profile.DefaultProfile Profile {
            get {
                return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        /// <summary>
        /// ApplicationInstance property.
        /// </summary>
        /// <remarks>
        /// Auto-generated property.
        /// </remarks>
        protected global::v_GO_PM_Console.Global ApplicationInstance {
            get {
                return ((global::v_GO_PM_Console.Global)(this.Context.ApplicationInstance));
            }
        }
    }
}
