/*
 * Exposes ASMX web methods that run SQL Server stored procedures and return their rows as JSON
 * text. The five lookup methods share one pattern: fill a DataSet from a parameterized EXEC, add
 * hasError/ErrorDetallado columns to the third result set, serialize the whole DataSet, then cut
 * fixed character counts from both ends so the caller receives row objects without the DataSet
 * wrapper. generaOrdenPago first obtains a folio through folioOrdenPago, then inserts one row per
 * concept through a table adapter and reports the folio with the running total. Each web method
 * catches any exception and returns its text in the same hasError/ErrorDetallado shape; phpArray
 * turns a JSON object into nested dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Services;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;

namespace webTellalixService
{
    /// <summary>
    /// The class has no fields, so calls share no state; each method builds its own adapter, and
    /// Fill opens and closes the connection named "Connection" on its own.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class simunWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Looks up a record by exp and returns the rows of the procedure's third result set, or a
        /// single error object when nothing matched or anything threw.
        /// </summary>
        [WebMethod]
        public string expedientePredial(string exp) {
            try
            {
                // The argument is bound as @exp rather than concatenated into the text, so its
                // content is never parsed as SQL.
                string queryString = "EXEC [predial].datos @exp";

                DataSet dataSet = new DataSet();

                // create data adapter   
                SqlDataAdapter adapter = new SqlDataAdapter(queryString,
                        System.Configuration.ConfigurationManager.ConnectionStrings["Connection"].ToString());
                // A null argument is sent as an empty string, since AddWithValue with null would
                // leave the parameter without a value.
                adapter.SelectCommand.Parameters.AddWithValue("@exp", exp ?? "");
                // Fill names the result sets Table, Table1, Table2 and so on; the code below reads
                // index 2, so the procedure must return at least three sets or the indexer throws
                // and the catch block answers instead.
                adapter.Fill(dataSet);

                dataSet.Tables[2].Columns.Add("hasError", typeof(Boolean));
                dataSet.Tables[2].Columns.Add("ErrorDetallado", typeof(string));
                // The default is set after the column exists, so it only affects rows created from
                // here on, such as the placeholder below; rows already returned hold DBNull until
                // assigned.
                dataSet.Tables[2].Columns["hasError"].DefaultValue = false;
                // With no rows, a placeholder row is added whose only values are the error flag
                // and a no-results message, so the client still gets one object to inspect.
                if (dataSet.Tables[2].Rows.Count == 0)
                {
                    DataRow newRow = dataSet.Tables[2].NewRow();
                    newRow["hasError"] = true;
                    newRow["ErrorDetallado"] = "La búsqueda no obtuvo ningún resultado...";
                    dataSet.Tables[2].Rows.Add(newRow);
                }
                else
                {
                    // Only the first row gets an explicit false; any further rows keep the DBNull
                    // they received when the column was added.
                    dataSet.Tables[2].Rows[0]["hasError"] = false;
                }

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                // The fixed 49-character cut assumes the serialized text before the third table's
                // rows always has exactly that length, so any change in the first two result sets'
                // content shifts where the cut falls.
                string resultado = sb.Substring(49).ToString();

                // Drops the last five characters, which with two-character line breaks are one
                // indent space, the table's closing bracket, the line break and the DataSet's
                // closing brace.
                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;
                
            }
            catch (Exception e) {
                // Builds a one-table, one-row DataSet so the error reaches the client in the same
                // shape as a normal answer.
                DataSet dataSet = new DataSet();

                DataTable table = new DataTable("MyTable");
                // The expression "true" makes hasError a computed column that always evaluates to
                // true.
                table.Columns.Add("hasError", typeof(Boolean), "true");
                table.Columns.Add("ErrorDetallado", typeof(string), "");
                DataRow newRow = table.NewRow();
                newRow["hasError"] = true;
                newRow["ErrorDetallado"] = e.ToString();
                table.Rows.Add(newRow);
                dataSet.Tables.Add(table);

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                // 17 is the length of the opening brace, a line break, two indent spaces and
                // "MyTable": [ (3 + 2 + 9 + 3), so the text starts at the row object.
                string resultado = sb.Substring(17).ToString();
                
                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;
                
            }
        }

        /// <summary>
        /// Searches by resp, con and nomcon; the flow, third-result-set tagging and trimming match
        /// expedientePredial.
        /// </summary>
        [WebMethod]
        public string conceptos(string resp, string con, string nomcon) {
            try
            {
                string queryString = "EXEC [simunws].conceptos @resp, @con, @nomcon";

                DataSet dataSet = new DataSet();

                // create data adapter   
                SqlDataAdapter adapter = new SqlDataAdapter(queryString,
                        System.Configuration.ConfigurationManager.ConnectionStrings["Connection"].ToString());
                adapter.SelectCommand.Parameters.AddWithValue("@resp", resp ?? "");
                adapter.SelectCommand.Parameters.AddWithValue("@con", con ?? "");
                adapter.SelectCommand.Parameters.AddWithValue("@nomcon", nomcon ?? "");
                adapter.Fill(dataSet);

                dataSet.Tables[2].Columns.Add("hasError", typeof(Boolean));
                dataSet.Tables[2].Columns.Add("ErrorDetallado", typeof(string));
                dataSet.Tables[2].Columns["hasError"].DefaultValue = false;
                if (dataSet.Tables[2].Rows.Count == 0)
                {
                    DataRow newRow = dataSet.Tables[2].NewRow();
                    newRow["hasError"] = true;
                    newRow["ErrorDetallado"] = "La búsqueda no obtuvo ningún resultado...";
                    dataSet.Tables[2].Rows.Add(newRow);
                }
                else
                {
                    dataSet.Tables[2].Rows[0]["hasError"] = false;
                }

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(49).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;

            }
            catch (Exception e)
            {
                DataSet dataSet = new DataSet();

                DataTable table = new DataTable("MyTable");
                table.Columns.Add("hasError", typeof(Boolean), "true");
                table.Columns.Add("ErrorDetallado", typeof(string), "");
                DataRow newRow = table.NewRow();
                newRow["hasError"] = true;
                newRow["ErrorDetallado"] = e.ToString();
                table.Rows.Add(newRow);
                dataSet.Tables.Add(table);

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(17).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;

            }
        }

        /// <summary>
        /// Lists entries for con using the same fill, tag and trim sequence as the methods above.
        /// </summary>
        [WebMethod]
        public string subconceptos(string con)
        {
            try
            {
                string queryString = "EXEC [simunws].subconceptos @con";

                DataSet dataSet = new DataSet();

                // create data adapter   
                SqlDataAdapter adapter = new SqlDataAdapter(queryString,
                        System.Configuration.ConfigurationManager.ConnectionStrings["Connection"].ToString());
                adapter.SelectCommand.Parameters.AddWithValue("@con", con ?? "");
                adapter.Fill(dataSet);

                dataSet.Tables[2].Columns.Add("hasError", typeof(Boolean));
                dataSet.Tables[2].Columns.Add("ErrorDetallado", typeof(string));
                dataSet.Tables[2].Columns["hasError"].DefaultValue = false;
                if (dataSet.Tables[2].Rows.Count == 0)
                {
                    DataRow newRow = dataSet.Tables[2].NewRow();
                    newRow["hasError"] = true;
                    newRow["ErrorDetallado"] = "La búsqueda no obtuvo ningún resultado...";
                    dataSet.Tables[2].Rows.Add(newRow);
                }
                else
                {
                    dataSet.Tables[2].Rows[0]["hasError"] = false;
                }

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(49).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;

            }
            catch (Exception e)
            {
                DataSet dataSet = new DataSet();

                DataTable table = new DataTable("MyTable");
                table.Columns.Add("hasError", typeof(Boolean), "true");
                table.Columns.Add("ErrorDetallado", typeof(string), "");
                DataRow newRow = table.NewRow();
                newRow["hasError"] = true;
                newRow["ErrorDetallado"] = e.ToString();
                table.Rows.Add(newRow);
                dataSet.Tables.Add(table);

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(17).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;

            }
        }

        /// <summary>
        /// Searches by resp and nomresp with the same sequence; an empty third result set again
        /// yields the placeholder error row.
        /// </summary>
        [WebMethod]
        public string responsables(string resp, string nomresp) {
            try
            {
                string queryString = "EXEC [simunws].responsables @resp, @nomresp";

                DataSet dataSet = new DataSet();

                // create data adapter   
                SqlDataAdapter adapter = new SqlDataAdapter(queryString,
                        System.Configuration.ConfigurationManager.ConnectionStrings["Connection"].ToString());
                adapter.SelectCommand.Parameters.AddWithValue("@resp", resp ?? "");
                adapter.SelectCommand.Parameters.AddWithValue("@nomresp", nomresp ?? "");
                adapter.Fill(dataSet);

                dataSet.Tables[2].Columns.Add("hasError", typeof(Boolean));
                dataSet.Tables[2].Columns.Add("ErrorDetallado", typeof(string));
                dataSet.Tables[2].Columns["hasError"].DefaultValue = false;
                if (dataSet.Tables[2].Rows.Count == 0)
                {
                    DataRow newRow = dataSet.Tables[2].NewRow();
                    newRow["hasError"] = true;
                    newRow["ErrorDetallado"] = "La búsqueda no obtuvo ningún resultado...";
                    dataSet.Tables[2].Rows.Add(newRow);
                }
                else
                {
                    dataSet.Tables[2].Rows[0]["hasError"] = false;
                }

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(49).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;

            }
            catch (Exception e)
            {
                DataSet dataSet = new DataSet();

                DataTable table = new DataTable("MyTable");
                table.Columns.Add("hasError", typeof(Boolean), "true");
                table.Columns.Add("ErrorDetallado", typeof(string), "");
                DataRow newRow = table.NewRow();
                newRow["hasError"] = true;
                newRow["ErrorDetallado"] = e.ToString();
                table.Rows.Add(newRow);
                dataSet.Tables.Add(table);

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(17).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;

            }
        }

        /// <summary>
        /// Returns the status rows for ordenPago; the procedure must also produce at least three
        /// result sets for Tables[2] to exist.
        /// </summary>
        [WebMethod]
        public string estatusOrdenPago(string ordenPago)
        {
            try
            {
                string queryString = "EXEC [simunws].[estatusOrdenPago]  @ordenPago";

                DataSet dataSet = new DataSet();

                // create data adapter   
                SqlDataAdapter adapter = new SqlDataAdapter(queryString,
                        System.Configuration.ConfigurationManager.ConnectionStrings["Connection"].ToString());
                adapter.SelectCommand.Parameters.AddWithValue("@ordenPago", ordenPago ?? "");
                adapter.Fill(dataSet);

                dataSet.Tables[2].Columns.Add("hasError", typeof(Boolean));
                dataSet.Tables[2].Columns.Add("ErrorDetallado", typeof(string));
                dataSet.Tables[2].Columns["hasError"].DefaultValue = false;
                if (dataSet.Tables[2].Rows.Count == 0)
                {
                    DataRow newRow = dataSet.Tables[2].NewRow();
                    newRow["hasError"] = true;
                    newRow["ErrorDetallado"] = "La búsqueda no obtuvo ningún resultado...";
                    dataSet.Tables[2].Rows.Add(newRow);
                }
                else
                {
                    dataSet.Tables[2].Rows[0]["hasError"] = false;
                }

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(49).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;

            }
            catch (Exception e)
            {
                DataSet dataSet = new DataSet();

                DataTable table = new DataTable("MyTable");
                table.Columns.Add("hasError", typeof(Boolean), "true");
                table.Columns.Add("ErrorDetallado", typeof(string), "");
                DataRow newRow = table.NewRow();
                newRow["hasError"] = true;
                newRow["ErrorDetallado"] = e.ToString();
                table.Rows.Add(newRow);
                dataSet.Tables.Add(table);

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(17).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;
            }
        }

        /// <summary>
        /// Expects a JSON object with nombre, direccion, ciudad, colonia, concepto, rfc, numTram,
        /// resp and a conceptos array whose items carry con, subcon, desccon, cantidad, cantidad2,
        /// pRecargos and importe.
        /// </summary>
        [WebMethod]
        public string generaOrdenPago(string oPagoJson) {
            try
            {
                //Se deserealiza la cadena json en objetos
                dynamic parameters = Newtonsoft.Json.JsonConvert.DeserializeObject(oPagoJson);

                //Se asignan los parametros del objeto a variables para su utilizacion
                string nombre = parameters.nombre.ToString();
                // A missing property comes back null from the dynamic object, so ToString throws
                // and the request is answered by the catch block.
                string direccion = parameters.direccion.ToString();
                string ciudad = parameters.ciudad.ToString();
                string colonia = parameters.colonia.ToString();
                string concepto = parameters.concepto.ToString();
                string rfc = parameters.rfc.ToString();
                string numTram = parameters.numTram.ToString();
                string resp = parameters.resp.ToString();

                // The folio must exist before any line is inserted, because every insert below is
                // stamped with it; "0" means it could not be generated.
                string folio = folioOrdenPago(resp);

                double total = 0.0;
                DataSet dataSet = new DataSet();
                // The table is named ordenPago, which fixes the 19-character cut further down.
                DataTable table = new DataTable("ordenPago");
                table.Columns.Add("ordenPago", typeof(string), "");
                table.Columns.Add("totalOrdenPago", typeof(double), "");
                table.Columns.Add("hasError", typeof(Boolean));
                table.Columns.Add("ErrorDetallado", typeof(string), "");
                table.Columns["hasError"].DefaultValue = false;

                DataRow newRow = table.NewRow();

                // When no folio was obtained, nothing is inserted and the answer carries the error
                // flag with a zero total and no folio.
                if (folio == "0")
                {
                    newRow["hasError"] = true;
                    newRow["ErrorDetallado"] = "La búsqueda no obtuvo ningún resultado...";
                    newRow["totalOrdenPago"] = total;
                }
                else
                {
                    newRow["hasError"] = false;
                    // The adapter reports through ref arguments; wasError and errorMsg are reused
                    // across iterations, so each Insert must set them.
                    webTellalixService.DataSetTableAdapters.ordenPagoTableAdapter mTableAdapter = new webTellalixService.DataSetTableAdapters.ordenPagoTableAdapter();
                    string msg = "";
                    bool? wasError = false;
                    int? index = 0;
                    string errorMsg = "";
                    DateTime fechaActual = DateTime.Now;
                    // Dates are built as yyyyMMdd with zero-padded month and day, so month 3 and
                    // day 7 give "03" and "07".
                    string fechaAbono = fechaActual.Year + fechaActual.Month.ToString().PadLeft(2, '0') + fechaActual.Day.ToString().PadLeft(2, '0');
                    // The due date is thirty days after the current date, and AddDays handles
                    // month and year rollover.
                    string fechaVenci = fechaActual.AddDays(30).Year + fechaActual.AddDays(30).Month.ToString().PadLeft(2, '0') + fechaActual.AddDays(30).Day.ToString().PadLeft(2, '0');

                    // Each concept becomes one inserted line under the same folio, dates and
                    // customer data.
                    foreach (var con in parameters.conceptos)
                    {
                        var id = con.con.ToString();
                        var sub = con.subcon.ToString();
                        var desc = con.desccon.ToString();
                        // double.Parse uses the server's current culture, so the decimal separator
                        // in cantidad, cantidad2, pRecargos and importe must match it.
                        var cantidad = double.Parse(con.cantidad.ToString());
                        var cantidad2 = double.Parse(con.cantidad2.ToString());
                        var pRecargos = double.Parse(con.pRecargos.ToString());
                        var importe = double.Parse(con.importe.ToString());

                        // The amount is added before Insert runs, so after a failed insert the
                        // reported total already includes the failed line.
                        total += importe;

                        // The literal "insert" is passed to the procedure along with every field;
                        // msg, wasError, index and errorMsg come back through ref.
                        mTableAdapter.Insert(fechaAbono, fechaVenci, folio, nombre, direccion, ciudad, desc, rfc, id, sub,
                            cantidad, cantidad2, importe, pRecargos, resp, concepto, numTram, colonia, "insert", ref msg, ref wasError, ref index, ref errorMsg);

                        // The first failing line stops the loop; lines inserted before it are not
                        // undone by this method.
                        if (wasError.Value)
                        {
                            newRow["totalOrdenPago"] = total;
                            newRow["hasError"] = true;
                            newRow["ErrorDetallado"] = errorMsg;

                            break;
                        }

                    }

                    // These assignments run on both the success and break paths, so a failed
                    // request still reports the folio, the partial total and the adapter's
                    // errorMsg, while hasError keeps whatever the loop set.
                    newRow["totalOrdenPago"] = total;
                    newRow["ordenPago"] = folio;
                    newRow["ErrorDetallado"] = errorMsg;
                }

                table.Rows.Add(newRow);
                dataSet.Tables.Add(table);

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                // 19 is the length of the opening brace, a line break, two spaces and "ordenPago":
                // [ (3 + 2 + 11 + 3), two more than the 17 used for "MyTable".
                string resultado = sb.Substring(19).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;
            }
            catch (Exception e)
            {
                // The error table also has an empty ordenPago column so clients can read that
                // field in either outcome.
                DataSet dataSet = new DataSet();

                DataTable table = new DataTable("MyTable");
                table.Columns.Add("ordenPago", typeof(string), "");
                table.Columns.Add("hasError", typeof(Boolean), "true");
                table.Columns.Add("ErrorDetallado", typeof(string), "");
                DataRow newRow = table.NewRow();
                newRow["ordenPago"] = "";
                newRow["hasError"] = true;
                newRow["ErrorDetallado"] = e.ToString();
                table.Rows.Add(newRow);
                dataSet.Tables.Add(table);

                string sb = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
                string resultado = sb.Substring(17).ToString();

                resultado = resultado.Remove(resultado.Length - 5);
                return resultado;
            }
        }
        /// <summary>
        /// Converts a JSON object into a dictionary whose leaves are strings and whose nested
        /// objects become nested dictionaries; the root must be a JSON object or the cast throws.
        /// </summary>
        public Dictionary<string, object> phpArray(string array)
        {
            Dictionary<string,object> obj = new Dictionary<string, object>();
            JObject data = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(array);
            foreach (var item in data) {
                // Only containers whose text includes a brace are recursed into, so an array of
                // plain values such as [1,2] is stored as its JSON text.
                if (item.Value is JContainer && item.Value.ToString().Contains('{'))
                {
                    //Un arreglo de un objeto se toma como el objeto; uno de varios, con sus índices como llaves, como en PHP
                    JArray list = item.Value as JArray;
                    // An array holding one object is replaced by that object, and any other array
                    // becomes an object keyed by position; for {"a":[{"x":1},{"x":2}]} the result
                    // is a → { "0" → { x → "1" }, "1" → { x → "2" } }.
                    JToken value = list == null ? item.Value : list.Count == 1 && list[0] is JObject ? list[0] : new JObject(list.Select((o, i) => new JProperty(i.ToString(), o)));
                    obj.Add(item.Key, phpArray(value.ToString()));
                }
                else {
                    // Scalars are stored with ToString, so numbers and booleans become strings,
                    // for example 1 becomes "1".
                    obj.Add(item.Key, item.Value.ToString());
                }
                
            }

            return obj;
        }

        /// <summary>
        /// Asks the database for the next folio for resp and returns it as a twelve-digit
        /// zero-padded string, or "0" when the adapter reports an error.
        /// </summary>
        protected string folioOrdenPago(string resp)
        {
            webTellalixService.DataSetTableAdapters.ordenPagoGeneraFolioTableAdapter folioTableAdapter = new webTellalixService.DataSetTableAdapters.ordenPagoGeneraFolioTableAdapter();

            double? msg = 0;
            bool? wasError = false;
            int? index = 0;
            string errorMsg = "";

            string folio = "0";

            // The returned table is not used; the folio and error state come back only through the
            // ref arguments.
            folioTableAdapter.GetData(resp, ref msg, ref wasError, ref index, ref errorMsg);

            if (!wasError.Value)
            {
                // The numeric folio is left-padded to twelve characters, so 345 becomes
                // "000000000345".
                folio = msg.ToString().PadLeft(12, '0');
            }

            return folio;
        }

    }
}
