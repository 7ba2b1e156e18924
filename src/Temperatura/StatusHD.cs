/*
 * Holds one drive's figures as plain floats, with a bool alert beside them. The setters do not
 * derive the alert; it changes only when Update is called. A caller must therefore set the counts
 * first and then call Update. A value written through the HdAlerta setter lasts only until the
 * next Update.
 */
namespace ZaldaTec.Temperatura
{
    class StatusHD
    {
        private string nomeHD;

        public string NomeHD
        {
            get { return nomeHD; }
            set { nomeHD = value; }
        }
        private float hdTemperatureValue;

        public float HdTemperatureValue
        {
            get { return hdTemperatureValue; }
            set { hdTemperatureValue = value; }
        }
        private float hdRemainingLife;

        public float HdRemainingLife
        {
            get { return hdRemainingLife; }
            set { hdRemainingLife = value; }
        }
        private float hdBadBlocks;

        public float HdBadBlocks
        {
            get { return hdBadBlocks; }
            set { hdBadBlocks = value; }
        }
        private float hdSeekErrorRate;

        public float HdSeekErrorRate
        {
            get { return hdSeekErrorRate; }
            set { hdSeekErrorRate = value; }
        }
        private float hdSpinRetryCount;

        public float HdSpinRetryCount
        {
            get { return hdSpinRetryCount; }
            set { hdSpinRetryCount = value; }
        }
        private float hdReallocationEventCount;

        public float HdReallocationEventCount
        {
            get { return hdReallocationEventCount; }
            set { hdReallocationEventCount = value; }
        }
        private float hdCurrentPendingSectorCount;

        public float HdCurrentPendingSectorCount
        {
            get { return hdCurrentPendingSectorCount; }
            set { hdCurrentPendingSectorCount = value; }
        }
        private float hdUncorrectableSectorCount;

        public float HdUncorrectableSectorCount
        {
            get { return hdUncorrectableSectorCount; }
            set { hdUncorrectableSectorCount = value; }
        }
        private float hdPowerOnHours;

        public float HdPowerOnHours
        {
            get { return hdPowerOnHours; }
            set { hdPowerOnHours = value; }
        }
        private bool hdAlerta;

        public bool HdAlerta
        {
            get { return hdAlerta; }
            set { hdAlerta = value; }
        }

        /// <summary>
        /// Raises the alert when any reallocated, pending or uncorrectable sector is counted.
        /// </summary>
        public void Update()
        {
            // Only three counts matter here. Bad blocks 0, pending 2 and uncorrectable 0 set the
            // alert. All three at 0 clear it, whatever the temperature, remaining life, seek
            // errors, spin retries, reallocation events or power-on hours are.
            this.hdAlerta = hdBadBlocks > 0 || hdCurrentPendingSectorCount > 0 || hdUncorrectableSectorCount > 0;
        }
    }
}
