/*
 * Declares plain data holders for printing orders, with no behavior of their own. JobData carries
 * the order ids, batch number, template, copy count and cached print data. PrintJob and
 * PendingData extend it with job state and pending-queue details. PrintContext groups the UI
 * element, the current job, the pending queue, the printer and the counters.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Control;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    //订单打印任务
    class JobData
    {
        public int type;
        public List<Int64> orders;
        public string batchNO;
        public int template;
        public int copies;
        public List<PrintData> cacheData;
    }

    /// <summary>
    /// Adds an id and the printing and deleting flags to the inherited job data.
    /// </summary>
    class PrintJob : JobData
    {
        public int id;
        public Boolean printing;
        public Boolean deleting;
    }

    //暂挂单据队列
    class PendingData : JobData
    {
        public object leftData;
        public RefValue<int> seq;
        public PendingPars pars;
    }

    //暂挂操作参数
    class PendingPars
    {
        public int printNum;    //已打印份数
        public int cacheNum;    //已缓存份数
        public int template;    //单据模板
        public int sendbill;    //邮资
        public int logistics;   //物流
        public int picklist;    //拣货单NO.
        public int copies;      //打印份数
        public List<int> queue; //打印任务编号列表[排序相关]
    }

    //打印上下文
    class PrintContext
    {
        public Element ui;          //界面句柄
        public uint status;         //状态
        public PrintJob job;        //当前打印任务
        public List<PendingData> pending;   //暂挂单据队列
        public string name;         //打印机名称
        public int orderNum;        //运行中未打印的订单数量
        public int printed;         //实际打印份数
        public Printer dev;         //打印机句柄句柄
        public int thread;

        /// <summary>
        /// The constructor sets nothing, so reference fields such as pending, job and dev stay null
        /// until assigned.
        /// </summary>
        public PrintContext()
        {
        }
    }
}
