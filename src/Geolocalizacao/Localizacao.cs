/*
 * Holds a location lookup result as text coordinates, text precision and a found flag; the
 * constructor sets every string empty and the flag false.
 */
namespace ZaldaTec.Geolocalizacao
{
    class Localizacao
    {
        private string latitude;
        private string longitude;
        private string precisao;
        private bool achou;

        public Localizacao()
        {
            this.achou = false;
            this.latitude = "";
            this.longitude = "";
            this.precisao = "";
        }

        public string Latitude
        {
            get { return latitude; }
            set { latitude = value; }
        }

        public string Longitude
        {
            get { return longitude; }
            set { longitude = value; }
        }

        public string Precisao
        {
            get { return precisao; }
            set { precisao = value; }
        }

        /// <summary>
        /// Set independently of the coordinates; nothing here ties it to whether they hold values.
        /// </summary>
        public bool Achou
        {
            get { return achou; }
            set { achou = value; }
        }
    }
}
