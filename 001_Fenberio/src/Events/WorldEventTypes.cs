/*
 * Groups world events by category and defines two hooks that scene objects can implement: one to
 * leave with a completion callback, and one to report which event they belong to.
 */
using System;
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Combat;
using UnityEngine.SceneManagement;
using UnityEngine;
using Fenberio.Farming;
using TMPro;
using Fenberio.Compendium;
using Fenberio.Farming.Grafting;
using Fenberio.Farming.Hybridization;

namespace Fenberio.Events
{
    public enum WorldEventCategory
    {
        /// <summary>天气事件，例如阴雨昼夜</summary>
        Weather,
        /// <summary>商人事件，例如吟游商人</summary>
        Merchant,
        /// <summary>访客事件，例如小野兔/园艺师</summary>
        Visitor,
        /// <summary>通用世界事件，例如妖盗和熊</summary>
        World,
        /// <summary>特殊事件，例如一次性的流大时间等效果</summary>
        Special,
        /// <summary>任务事件，例如小女孩交任务</summary>
        Quest,
        /// <summary>宝箱事件，例如库房出现时间魔法道具宝箱</summary>
        Treasure,
        /// <summary>债务事件，例如狼人催债</summary>
        Debt
    }

    public interface IWorldEventDepartureHandler
    {
        /// <summary>
        /// Completion is signalled by invoking onCompleted, so the departure can finish after this
        /// call returns; nothing in the signature forces the callback to run, or to run only once.
        /// </summary>
        void BeginDeparture(Action onCompleted);
    }

    public interface IWorldEventSceneEntity
    {
        /// <summary>
        /// Lets code that holds a scene object look up its world event by id.
        /// </summary>
        string WorldEventId { get; }
    }
}
