using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Management.Automation;
using MongoDB.Bson;

namespace WelmeTec
{
    internal class WorkerThread
    {
        const string jsonPattern = "{{\"success\":{0}, \"results\":{1}}}";
        const string resultsPasswordPattern = "password\"\\s+:\\s+\"([^\"]+)\"";
        const string queryPasswordPattern = "password=([^&]+)";

        private readonly int                    index;

        private Queue<HttpListenerContext>      contextQueue;
        private ListenerServer                  server;
        private readonly Thread                 worker;
        private Logger                          logger;
        private PSManager                       psManager;

        readonly char[] basicAuthDelimiter = new char[] {':'};

        private WindowsCridentialValidator      credValidator;


        public WorkerThread(int index, Queue<HttpListenerContext> queue, ListenerServer server)
        {
            this.index = index;

            contextQueue = queue;

            this.server = server;

            logger = server.Logger;

            psManager = new PSManager(server.Logger, server.Config);

            worker = new Thread(this.Worker);

            credValidator = new WindowsCridentialValidator();
        }

        public void Start()
        {
            worker.Start();
        }

        public void Stop()
        {
           worker.Join();
           if (psManager != null)
           {
               psManager.Close();
           }
        }

        public void Worker()
        {
            WaitHandle[]  objs = new WaitHandle[] {server.ReadyEvent, server.StopEvent};
            while (WaitHandle.WaitAny(objs) == 0)
            {
                HttpListenerContext context;
                lock (contextQueue)
                {
                    if (contextQueue.Count > 0)
                    {
                        context = contextQueue.Dequeue();
                        logger.Write("Processing request. Remain in queue {0} element(s)", contextQueue.Count);
                    }
                    else
                    {
                        server.ReadyEvent.Reset();
                        continue;
                    }
                }

                try
                {
                    ProcessRequest(context);
                }
                catch (Exception ex)
                {
                    logger.Write("Error: {0}", ex.Message);
                }
                
            }
            logger.Write("Thread [{0}] stopping...", index);
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            
           HttpListenerRequest request = context.Request;

           logger.Write("Request from :{0}", context.Request.RemoteEndPoint);
           
            // context.User <= don't work with interactive user! 
            // so we do authorization manually

            if (server.Config.NeedToAuthorize)
            {
                try
                {
                    string[] creds = ParseAuthorizationHeader(request.Headers);

                    bool res = credValidator.CheckCredential(creds[0], creds[1]);
                    if (res)
                    {
                        int len = creds[1].Length;
                        string hidePas = new string('*', len);

                        logger.Write("Authorization done by {0}:{1}", creds[0], hidePas);
                    }
                    else
                    {
                        string win32ErrorMessage = credValidator.GetLastErrorMessage();

                        throw new AuthorizationException(String.Format("Error: {0}", win32ErrorMessage));
                    }
                }
                catch (Exception ex)
                {
                    HttpListenerResponse unauthorizedResponse = context.Response;
                    unauthorizedResponse.Headers.Add("Content-Type", "text/plain");

                    logger.Write("Authorization failed: {0}", ex.Message);

                    unauthorizedResponse.StatusCode = (int)HttpStatusCode.Unauthorized;
                    try
                    {
                        unauthorizedResponse.Close();
                    }
                    catch
                    {
                        logger.Write("client closed connection before the content was sent");
                    }
                    return;
                }
            }

            string reqInfo = request.HttpMethod + " " + request.Url;

            HttpListenerResponse response = context.Response;

            string responseString;
            try
            {

                response.Headers.Add("Content-Type", "text/plain");

                responseString = "";

                if (request.QueryString.AllKeys.Contains("cmd"))
                {
                    ulong id = server.CurrentOperation;
                    logger.indent = 0;

                    Regex queryRe = new Regex(queryPasswordPattern, RegexOptions.IgnoreCase);
                    reqInfo = queryRe.Replace(reqInfo, "password=******");

                    logger.Write("REQUEST: OPId[{0}] Thread[{1}] {2}", id, index, reqInfo);
                    logger.indent = 1;
                    StreamWriter        writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false));
                    try
                    {
                        string cmd = request.QueryString["cmd"].ToString();
                        if (cmd.Equals("getversion"))
                        {
                            string ver = server.Config.Version;
                            responseString = String.Format(jsonPattern, "1", String.Format("\"{0}\"", ver));
                            logger.Write("OPId[{0}] Thread[{1}] getversion:{2}", id, index, ver);
                        }
                        else if (cmd.Equals("alive"))
                        {
                            responseString = String.Format(jsonPattern, "1", "1");
                            logger.Write("OPId[{0}] Thread[{1}] alive:1", id, index);
                        }
                        else
                        {
                            try
                            {
                                Dictionary<string, string> args = new Dictionary<string, string>();
                                logger.Write("Command arguments:");
                                foreach (string key in request.QueryString.AllKeys)
                                {
                                    if (key != null && (!key.Equals("cmd")))
                                    {
                                        args.Add(key, request.QueryString[key].ToString());
                                        if (key.Equals("password", StringComparison.OrdinalIgnoreCase))
                                        {
                                            logger.Write("\t{0}:{1}", key, "******");
                                        }
                                        else
                                        {
                                            logger.Write("\t{0}:{1}", key, args[key]);
                                        }
                                    }
                                }

                                DateTime startTime = DateTime.Now;

                                string res = psManager.RunCommand(cmd, args);

                                      
                                if (res == null  ||  res == String.Empty)
                                {
                                    responseString = String.Format(jsonPattern, "1", "\"\"");
                                }
                                else
                                {
                                    responseString = String.Format(jsonPattern, "1", res);
                                }

                                Regex resultsRe = new Regex(resultsPasswordPattern);
                                string wRes = resultsRe.Replace(responseString, "password\" : \"******\"");

                                DateTime stopTime = DateTime.Now;
                                TimeSpan duration = stopTime - startTime;

                                logger.Write("OPId[{0}] Thread[{1}] PS:{2} done in {3} ms Results:{4}", id, index, cmd,
                                             duration.TotalMilliseconds, wRes);
                                                            }
                            catch (RuntimeException ex)
                            {
                                string errorMessage = ex.Message.ToJson();
                                responseString = String.Format(jsonPattern, "0", errorMessage);
                                logger.Write("RuntimeException: Source {0}\n VDI_ERROR:{1}", ex.Source, ex.Message);
                                                                logger.Write("OPId[{0}] Thread[{1}]  failed ... Results{2}", id, index, responseString);
                            }
                            catch (Exception ex)
                            {
                                string errorMessage = ex.Message.ToJson();
                                responseString = String.Format(jsonPattern, "null", errorMessage);
                                logger.Write("GlobalException: Source {0}\n VDI_ERROR:{1}", ex.Source, ex.Message);                                
                                logger.Write("OPId[{0}] Thread[{1}]  failed ... Results:{2}", id, index, responseString);
                            }
                        }

                        if (responseString     != null)
                        {                            
                            logger.indent = 1;
                            writer.Write(responseString); 
                        }
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Dispose();
                        }
                    }
                }
                else
                {
                    logger.indent = 0;
                    logger.Write("REQUEST: {0}", reqInfo);
                    logger.indent = 1;
                    logger.Write("No command. Request rejected!");
                }
            }
            finally
            {
                // You must close the output stream to activate the request.
                if (response != null)
                {
                    ((IDisposable)response).Dispose();
                }
            }
        }

        private string base64Decode(string data)
        {
            try
            {
                UTF8Encoding encoder    = new System.Text.UTF8Encoding();
                System.Text.Decoder dec = encoder.GetDecoder();

                byte[] bytes            = Convert.FromBase64String(data);

                int charCount           = dec.GetCharCount(bytes, 0, bytes.Length);
                char[] chars            = new char[charCount];

                dec.GetChars(bytes, 0, bytes.Length, chars, 0);
            
                string result           = new string(chars);
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in base64Decode" + ex.Message);
            }
        }

        // Returns username, password
        // Authorization: Basic Base64Encoded(username:userpassword)
        private string[] ParseAuthorizationHeader(NameValueCollection headers)
        {
            string auth       = headers["Authorization"];

            if (auth == null)
            {
                throw new AuthorizationException("No authorization header");
            }

            logger.Write("Auth header: {0}", auth.Split(new char[]{' '})[0]);

            string[] splitStr = auth.Split(new char[]{' '});

            if (splitStr.Length != 2)
            {
                throw new AuthorizationException("Authorization header wrong format");
            }

            string data       = splitStr[1];

            string decodedData;
            try
            {
                decodedData = base64Decode(data);
            }
            catch
            {
                throw new AuthorizationException("Authorization header wrong format, can't decode base64");
            }

            string[] retVal = decodedData.Split(basicAuthDelimiter, 2);

            if (retVal.Length != 2)
            {
                throw new AuthorizationException("incorrect login password format");
            }

            return retVal;
        }

    }
}
