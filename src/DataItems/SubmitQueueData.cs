/*
 * Holds one submit queue slot: a model name plus, for the "SDWebUI" model only, an action string,
 * a current data id and a data object. Each setter and getter checks Model first, so SetModel must
 * run before anything else. While Model is null, every other method except GetModel, and GetData
 * of SDWebUIAPIData, throws NullReferenceException.
 */
using Newtonsoft.Json;

namespace AIDesktopTools.DataItems
{
    public class SubmitQueueData
    {
        /// <summary>
        /// These properties carry no access modifier, so they are private and reachable only
        /// through the methods below.
        /// </summary>
        SDWebUIAPIData SDWebUIAPI_Data { get; set; }

        string Model { get; set; }
        int SDWebUIAPI_CurDataId { get; set; }
        string SDWebUIAPI_Action { get; set; }

        public void ResetAction()
        {
            if (Model.Equals("SDWebUI"))
            {
                SDWebUIAPI_Action = "";
            }
        }

        public void SetModel(string model)
        {
            Model = model;
        }

        public string GetModel()
        {
            return Model;
        }

        public bool IsModel(string model)
        {
            if (Model.Equals(model))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty or null action means idle, and any model other than "SDWebUI" always counts as
        /// idle. Example: SetAction("x") makes the slot busy, and ResetAction or SetAction() makes
        /// it idle again.
        /// </summary>
        public bool IsIdle()
        {
            if (!Model.Equals("SDWebUI") || SDWebUIAPI_Action == null || SDWebUIAPI_Action.Length == 0)
            {
                return true;
            }
            return false;
        }

        //空表示任务闲置
        public void SetAction(string action = "")
        {
            if (Model.Equals("SDWebUI"))
            {
                SDWebUIAPI_Action = action;
            }
        }

        public string GetAction()
        {
            if (Model.Equals("SDWebUI"))
            {
                return SDWebUIAPI_Action;
            }
            return "";
        }

        public bool IsAction(string action)
        {
            if (Model.Equals("SDWebUI"))
            {
                if (SDWebUIAPI_Action == action)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetData(object data)
        {
            if (Model.Equals("SDWebUI"))
            {
                this.SDWebUIAPI_Data = (SDWebUIAPIData)data;
            }
        }

        /// <summary>
        /// Returns the stored data only when T is SDWebUIAPIData, whatever the model; every other T
        /// yields default(T).
        /// </summary>
        public T GetData<T>()
        {
            if (typeof(T) == typeof(SDWebUIAPIData))
            {
                return (T)(object)SDWebUIAPI_Data;
            }
            if (Model.Equals("SDWebUI"))
            {
                return default(T); // 返回T类型的默认值
            }
            return default(T); // 返回T类型的默认值
        }


        public void SetCurDataID(int data_id)
        {
            if (Model.Equals("SDWebUI"))
            {
                SDWebUIAPI_CurDataId = data_id;
            }
        }

        public int GetCurDataId()
        {
            if (Model.Equals("SDWebUI"))
            {
                return SDWebUIAPI_CurDataId;
            }
            return -1;
        }
    }
}
