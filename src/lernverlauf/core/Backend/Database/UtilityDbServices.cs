/*
 * Stores and lists trial notices in the erprobung_bemerkungen table through the connection that
 * DatabaseServices returns. InsertTrialNotice takes area, notice and screenshot from the request
 * parameters and binds them through AddParameter, and GetTrialNotices reads the notices back with
 * the highest id first. Both methods catch every exception and log it; a failure shows up as false
 * or as the list read so far.
 */
using System;
using System.Collections.Generic;

using lernverlauf.core.Backend.Data;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;

namespace lernverlauf.core.Backend.Database
{
    class UtilityDbServices
    {
        public static bool InsertTrialNotice(DecodedRequestData requestData)
        {
            try
            {
                System.Data.Common.DbCommand dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
                // The id comes from DatabaseServices.GetInsertId and is written straight into the
                // statement text, while all other values are bound as parameters.
                dbCommand.CommandText = "insert into erprobung_bemerkungen(id, bereich, bemerkung, screenshot, zeit) values(" + DatabaseServices.GetInsertId("erprobung_bemerkungen") + ",@area,@notice,@screenshot,@time)";
                AddParameter(dbCommand, "@area", requestData.RequestParameter["area"]);
                AddParameter(dbCommand, "@notice", requestData.RequestParameter["notice"]);
                AddParameter(dbCommand, "@screenshot", requestData.RequestParameter["screenshot"]);
                // Uses local time in the yyyy-MM-dd HH:mm:ss form.
                AddParameter(dbCommand, "@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                dbCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                LoggingServices.Log("error saving trialnotice - " + ex.Message);
            }
            // Reached only when the insert threw.
            return false;
        }

        public static List<TrialNotice> GetTrialNotices()
        {
            List<TrialNotice> ret = new List<TrialNotice>();

            try
            {
                System.Data.Common.DbCommand dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
                dbCommand.CommandText = $"select * from erprobung_bemerkungen order by id desc";
                System.Data.Common.DbDataReader reader = dbCommand.ExecuteReader();
                // Only id, notice text and time are read; the area and screenshot columns are not
                // mapped.
                while (reader.Read())
                    ret.Add(new TrialNotice() { Id = Convert.ToInt32(reader["id"]), Notice = Convert.ToString(reader["bemerkung"]), Time = Convert.ToDateTime(reader["zeit"]) });
                reader.Close();
            }
            catch(Exception ex)
            {
                LoggingServices.Log("error getting trialnotice - " + ex.Message);
            }

            // After an error this returns the notices read before it, or an empty list.
            return ret;
        }

        private static void AddParameter(System.Data.Common.DbCommand dbCommand, string name, object value)
        {
            System.Data.Common.DbParameter parameter = dbCommand.CreateParameter();
            parameter.ParameterName = name;
            // Null is sent as DBNull.Value, because the parameter value must be set for the column
            // to receive NULL.
            parameter.Value = value ?? DBNull.Value;
            dbCommand.Parameters.Add(parameter);
        }
    }
}
